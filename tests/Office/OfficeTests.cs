/*
 * Tests office-wide settings, the user list and daily housekeeping, each on a Practice over a
 * fresh temporary data folder. Settings go to practice.json with secrets sealed, and a save from
 * an out-of-date copy is refused. Users are matched by Windows account regardless of case, and the
 * list always keeps an active partner. A damaged user list is never overwritten. Housekeeping
 * archives closed notices and removes audit months past retention, and runs once a day across
 * machines.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Office;

public sealed class OfficeTests
{
    [Fact]
    public void Practice_settings_saved_with_their_secrets_sealed()
    {
        using var office = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var s = office.OfficeSettings.Load();
        // This second copy is loaded before anything is saved; saving it later shows that an
        // out-of-date copy is refused.
        var elsewhere = office.OfficeSettings.Load();
        s.FirmName = "Rao & Co";
        s.Smtp.PasswordSealed = office.OfficeSettings.Seal("mail-pa55");
        // The default escalation ladder has five steps, so removing one leaves the 4 checked
        // below.
        s.Escalation.RemoveAt(1);
        // Save returns null on success and a message on refusal.
        Assert.Null(office.OfficeSettings.Save(s, "asha"));

        var back = office.OfficeSettings.Load();
        Assert.Equal(("Rao & Co", 4, "mail-pa55"), (back.FirmName, back.Escalation.Count, office.OfficeSettings.Unseal(back.Smtp.PasswordSealed)));
        // Only the sealed form of the password reaches practice.json.
        Assert.DoesNotContain("mail-pa55", File.ReadAllText(Path.Combine(office.Paths.Common, "practice.json")));
        // The earlier copy no longer matches what is stored, so its save is refused with this
        // message.
        Assert.Equal("Someone else changed these settings just now. Open them again.", office.OfficeSettings.Save(elsewhere, "ravi"));

        // A tampered or foreign blob reads as unset.
        var tampered = Convert.FromBase64String(back.Smtp.PasswordSealed);
        // Flips the lowest bit of the sealed blob's last byte.
        tampered[^1] ^= 1;
        Assert.Equal("", office.OfficeSettings.Unseal(Convert.ToBase64String(tampered)));
        // A base64 string that Seal did not produce also unseals to an empty string rather than
        // throwing.
        Assert.Equal("", office.OfficeSettings.Unseal("bm90IHNlYWxlZA=="));
    }

    [Fact]
    public void Users_added_disabled_enabled_and_removed_and_the_last_partner_kept()
    {
        using var office = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        // The first person to open the program on a new data folder is its partner.
        var me = office.CurrentUser;
        // On a fresh data folder the current user is made a partner.
        Assert.True(office.IsPartner);

        var meera = new PracticeUser { WindowsAccount = @"OFFICE\meera", Name = "Meera" };
        Assert.Null(office.Users.Save(meera, "Asha Rao"));
        // Find ignores case in the account name, and a newly added user is staff.
        Assert.Equal("staff", office.Users.Find(@"office\MEERA")!.Role);
        meera.Active = false;
        Assert.Null(office.Users.Save(meera, "Asha Rao"));
        Assert.False(office.Users.Find(@"OFFICE\meera")!.Active);
        meera.Active = true;
        Assert.Null(office.Users.Save(meera, "Asha Rao"));
        Assert.True(office.Users.Find(@"OFFICE\meera")!.Active);
        Assert.Null(office.Users.Delete(@"OFFICE\meera", "Asha Rao"));
        // Deleting someone already removed returns a message instead of failing silently.
        Assert.Equal("That person is no longer on the list.", office.Users.Delete(@"OFFICE\meera", "Asha Rao"));

        me.Role = "staff";
        // Demoting the only partner is refused.
        Assert.Equal("There must be at least one active partner.", office.Users.Save(me, "Asha Rao"));
        Assert.Equal("You can't remove yourself.", office.Users.Delete(PracticeUsers.CurrentAccount, "Asha Rao"));
        // After the refused changes, the list holds just the current user, still a partner.
        Assert.True(Assert.Single(office.Users.All()).IsPartner);

        // A damaged list is never written over: a save is refused, and whoever opens the program
        // meanwhile is staff for the session only.
        var file = Path.Combine(office.Paths.Common, "users.json");
        // Leaves users.json as a truncated JSON array.
        File.WriteAllText(file, "[{\"WindowsAccount\": \"OFFICE\\\\asha\", \"Na");
        meera.Role = "partner";
        Assert.Equal("The list of people on the data folder is damaged, so nothing was changed.", office.Users.Save(meera, "Asha Rao"));
        using (var reopened = new Practice(office.Settings, Logger.None))
            Assert.False(reopened.IsPartner);
        // The damaged file is left exactly as it was written.
        Assert.Equal("[{\"WindowsAccount\": \"OFFICE\\\\asha\", \"Na", File.ReadAllText(file));
    }

    [Fact]
    public void Housekeeping_moves_what_is_past_retention_and_runs_once_a_day()
    {
        using var office = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var s = office.OfficeSettings.Load();
        // Closed notices are archived one year after their outcome date; audit retention is set to
        // two years.
        s.Retention.ArchiveClosedAfterYears = 1;
        s.Retention.AuditYears = 2;
        office.OfficeSettings.Save(s, "asha");
        // Creates a closed notice whose outcome date is 1 June of the given year.
        Notice Closed(int year) => office.Notices.Create(new Notice
        {
            Gstin = "27AAPFU0939F1ZV", FormType = "ASMT-10", Status = "closed", OutcomeOn = new DateOnly(year, 6, 1),
        }, "asha").Notice!;
        var old = Closed(2024);
        var recent = Closed(2026);
        // Audit is kept six years whatever the setting says.
        foreach (var month in new[] { "2020-11", "2020-12" })
            Directory.CreateDirectory(Path.Combine(office.Paths.AuditDir, month));

        // 15 December 2026: the 2024 notice closed two and a half years ago and is archived. The
        // 2026 notice closed six months ago and stays. Six years of audit reach back to December
        // 2020, so 2020-11 goes and 2020-12 stays.
        var now = new DateTime(2026, 12, 15, 10, 0, 0);
        // Tick returns a result when it runs and null when it does not.
        var r = office.Housekeeping.Tick(now, "GST Guard", "PC1")!;
        Assert.Equal((1, 1), (r.AuditMonthsRemoved, r.NoticesArchived));
        // The archived notice keeps its clients/GSTIN/notices/id layout under ArchiveRoot.
        Assert.True(Directory.Exists(Path.Combine(office.Housekeeping.ArchiveRoot, "clients", old.Gstin, "notices", old.Id)));
        Assert.Equal(recent.Id, Assert.Single(office.Notices.ListAll()).Id);
        Assert.True(Directory.Exists(Path.Combine(office.Paths.AuditDir, "2020-12")));
        // Last returns the most recent run's record.
        Assert.Equal(r.Summary, office.Housekeeping.Last()!.Summary);
        // Three hours later, from another machine name, Tick does nothing, so the once-a-day limit
        // holds across machines.
        Assert.Null(office.Housekeeping.Tick(now.AddHours(3), "GST Guard", "PC2"));
    }
}
