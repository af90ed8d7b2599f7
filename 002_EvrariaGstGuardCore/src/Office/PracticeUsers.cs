using System.IO;
using System.Text.Json;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Office;

/// <summary>
/// The people we work with. Windows does most of the heavy lifting here — one sign-in card for
/// all four machines already proves who someone is, and the Security log already records who
/// logged in. This file only adds what Windows can't tell us: <em>role</em> and <em>is this
/// person active</em>. Nothing else; deliberately not a login system.
/// </summary>
public sealed class PracticeUsers
{
    private const string LockKey = "users";
    private const string Damaged = "The list of people on the data folder is damaged, so nothing was changed.";

    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;

    public PracticeUsers(DataPaths paths, LeaseLock locks) { _paths = paths; _locks = locks; }

    private string File => Path.Combine(_paths.Common, "users.json");

    /// <summary>
    /// This person's account, in the form Windows writes it (DOMAIN\user).
    /// </summary>
    public static string CurrentAccount => $"{Environment.UserDomainName}\\{Environment.UserName}";

    // A file that won't parse reads as an empty list instead of throwing, so callers see no
    // users rather than an exception.
    public IReadOnlyList<PracticeUser> All() => Stored() ?? [];

    /// <summary>
    /// The list on file, or null when the file won't parse. The changes below write nothing over
    /// such a file, so a half-written or damaged list never costs the people on it.
    /// </summary>
    private List<PracticeUser>? Stored()
    {
        try { return AtomicFile.ReadJson<List<PracticeUser>>(File) ?? []; }
        catch (JsonException) { return null; }
    }

    public PracticeUser? Find(string account)
        => All().FirstOrDefault(u => u.WindowsAccount.Equals(account, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The account that just opened the app. Unknown → added, and if there is no active partner on
    /// the list, they become a partner: whoever shows up first on a brand-new install is the one running it.
    /// Everyone after that comes in as staff and an existing partner can change it.
    /// </summary>
    public PracticeUser EnsureCurrent(string displayName)
    {
        var account = CurrentAccount;
        PracticeUser? me = null;
        _locks.Run(LockKey, LockKey, () =>
        {
            var all = Stored();
            if (all is null) return;
            // Looked up again under the lock so two PCs opening the app at once can't both add the
            // same account.
            me = all.FirstOrDefault(u => u.WindowsAccount.Equals(account, StringComparison.OrdinalIgnoreCase));
            if (me != null) return;

            me = new PracticeUser
            {
                WindowsAccount = account,
                Name = displayName,
                Role = all.Any(u => u.IsPartner && u.Active) ? "staff" : "partner",
                AddedAtUtc = DateTime.UtcNow,
                AddedBy = "first use",
            };
            all.Add(me);
            AtomicFile.WriteJson(File, all);
        }, TimeSpan.FromSeconds(10));
        // Me is still null here only when the lock was not taken or the file is damaged; the staff
        // entry returned then is never written to the file.
        return me ?? new PracticeUser { WindowsAccount = account, Name = displayName, Role = "staff" };
    }

    /// <summary>
    /// Remove someone from the list. Refuses the two cases that would lock the software out:
    /// removing yourself, and removing the last active partner. The account can still sign in to
    /// Windows afterwards — this is about who the software recognises, nothing more.
    /// </summary>
    public string? Delete(string account, string actor)
    {
        // Checked before locking, against the Windows account running this process, ignoring case.
        if (account.Equals(CurrentAccount, StringComparison.OrdinalIgnoreCase))
            return "You can't remove yourself.";

        string? error = null;
        var got = _locks.Run(LockKey, LockKey, () =>
        {
            var all = Stored();
            if (all is null) { error = Damaged; return; }
            if (all.RemoveAll(u => u.WindowsAccount.Equals(account, StringComparison.OrdinalIgnoreCase)) == 0)
            { error = "That person is no longer on the list."; return; }
            // Checked on the in-memory list after removal, so a refused delete writes nothing.
            if (!all.Any(u => u.IsPartner && u.Active))
            { error = "There must be at least one active partner."; return; }
            AtomicFile.WriteJson(File, all);
        });
        // A lock failure is reported first; error is only set when the body actually ran.
        if (!got.Acquired) return "Another PC is changing users. Try again in a moment.";
        return error;
    }

    public string? Save(PracticeUser user, string actor)
    {
        string? error = null;
        var got = _locks.Run(LockKey, LockKey, () =>
        {
            var all = Stored();
            if (all is null) { error = Damaged; return; }
            var idx = all.FindIndex(u => u.WindowsAccount.Equals(user.WindowsAccount, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
            {
                user.AddedAtUtc = DateTime.UtcNow;
                user.AddedBy = actor;
                all.Add(user);
            }
            else all[idx] = user;

            // Also catches an edit that demotes or deactivates the last active partner; nothing is
            // written then.
            if (!all.Any(u => u.IsPartner && u.Active))
            { error = "There must be at least one active partner."; return; }
            AtomicFile.WriteJson(File, all);
        });
        if (!got.Acquired) return "Another PC is changing users. Try again in a moment.";
        return error;
    }
}
