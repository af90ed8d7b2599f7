/*
 * Tests the notice store on a Practice built over a fresh temporary data folder, so no test sees
 * another's notices. The tests cover creating a notice and attaching its PDF, refusing edits while
 * a second machine holds the notice's lease, and detecting a stale save by its version. They also
 * check the validation messages for bad fields. Only the sample PDF is shared between tests.
 */
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Storage;
using Serilog.Core;

namespace Evraria.GstGuard.Tests.Notices;

public sealed class NoticeStoreTests
{
    /// <summary>
    /// The sample notice PDF, found from the repository root. The first test compares its bytes
    /// with the stored copy.
    /// </summary>
    private static readonly string Pdf = Path.Combine(Support.Root, "tests", "Data", "asmt10-notice.pdf");

    // What the ASMT-10 in tests/Data says.
    private static Notice Asmt10() => new()
    {
        Gstin = " 29abcde1234f1zw ", FormType = "ASMT-10", ReferenceNo = "ZD2903250012345",
        IssueDate = new DateOnly(2025, 3, 15), DueDate = new DateOnly(2025, 4, 14), AmountTax = 165500,
    };

    [Fact]
    public void Add_a_notice_with_its_pdf_attached()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var notices = p.Notices;
        // Passing the store's message to Assert.True makes a failed create report its reason.
        var created = notices.Create(Asmt10(), "asha");
        Assert.True(created.Ok, created.Message);

        var filed = notices.AddFile(created.Notice!, Pdf, "notice", "asha");
        Assert.True(filed.Ok, filed.Message);
        // Listing by the upper-case GSTIN finds a notice created with a lower-case, space-padded
        // one, so the store trims and upper-cases the GSTIN before keying on it.
        var n = Assert.Single(notices.ListForClient("29ABCDE1234F1ZW"));
        // The stored version is 2 because the create wrote version 1 and attaching the file saved
        // the notice once more.
        Assert.Equal(2, n.Version);
        var file = Assert.Single(n.Files);
        Assert.Equal("asmt10-notice.pdf", file.OriginalName);
        // FilePath resolves where the attachment was stored, and its bytes must match the source
        // exactly.
        Assert.Equal(File.ReadAllBytes(Pdf), File.ReadAllBytes(notices.FilePath(n, file)));

        // The same bytes under another name are the same document.
        var again = notices.AddFile(n, File.ReadAllBytes(Pdf), "scan.pdf", "notice", "asha");
        // A repeated document is reported as Invalid rather than having an outcome of its own.
        Assert.Equal(NoticeSaveOutcome.Invalid, again.Outcome);
    }

    [Fact]
    public void An_edit_is_refused_while_another_pc_holds_the_lease_and_a_stale_copy_conflicts()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var notices = p.Notices;
        var n = notices.Create(Asmt10(), "asha").Notice!;
        // A LeaseLock with a different identity acts as a second machine on the same data folder.
        // LockKey(n.Id) is the key the store locks for this notice, so holding it blocks the
        // store's edits.
        var otherPc = new LeaseLock(p.Paths, new LockIdentity("pc2-id", "FRONT-DESK", "meera"), Logger.None);
        // Disposing the handle at the end of the block releases the lease; the saves after the
        // block depend on that.
        using (otherPc.TryAcquire(NoticeStore.LockKey(n.Id), "edit notice").Handle)
        {
            var open = notices.BeginEdit(n);
            Assert.Equal(LockOutcome.Busy, open.Outcome);
            Assert.Equal("FRONT-DESK", open.Holder.MachineName);
            var busy = notices.Save(n, "asha");
            Assert.Equal(NoticeSaveOutcome.Busy, busy.Outcome);
            // The Busy message names the holder's machine and user, taken from the identity that
            // holds the lease.
            Assert.Contains("FRONT-DESK by meera", busy.Message);
        }

        n.Owner = "asha";
        // With the lease free, this save succeeds and raises the stored version from 1 to 2.
        Assert.True(notices.Save(n, "asha").Ok);
        // n still carries the version it was opened with.
        var stale = notices.Save(n, "ravi");
        Assert.Equal(NoticeSaveOutcome.Conflict, stale.Outcome);
        // The Conflict result carries the stored notice at version 2, not the caller's copy at
        // version 1.
        Assert.Equal(2, stale.Notice!.Version);
    }

    [Fact]
    public void Validate_refuses_a_filed_reply_without_its_arn_and_other_bad_fields()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var notices = p.Notices;
        var n = notices.Create(Asmt10(), "asha").Notice!;

        n.Status = "filed";
        var noArn = notices.Save(n, "asha");
        Assert.Equal(NoticeSaveOutcome.Invalid, noArn.Outcome);
        // The ARN is required only once the status is filed; setting it on the next line lets the
        // same save pass.
        Assert.Equal("Enter the ARN of the filed reply.", noArn.Message);
        n.ReplyArn = "AA290425123456X";
        Assert.True(notices.Save(n, "asha").Ok);

        // A notice with only a GSTIN and a form type is refused. The test does not check which
        // field causes the refusal.
        Assert.Equal(NoticeSaveOutcome.Invalid, notices.Create(new Notice { Gstin = "29ABCDE1234F1ZX", FormType = "ASMT-10" }, "asha").Outcome);
        var early = Asmt10();
        early.DueDate = new DateOnly(2025, 3, 14);
        // Issue date 15 March 2025 and due date 14 March 2025: one day before, so the create is
        // refused.
        Assert.Equal("The due date is before the issue date.", notices.Create(early, "asha").Message);
        var form = Asmt10();
        form.FormType = "DRC-99";
        Assert.Equal("Pick the notice form.", notices.Create(form, "asha").Message);
    }
}
