using System.Security.Cryptography;
using System.Text.Json;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// A block of the outcome <see cref="NoticeStore.Save"/> returns.
/// </summary>
public sealed record NoticeSaveResult(NoticeSaveOutcome Outcome, string? Message = null, Notice? Notice = null)
{
    /// <summary>
    /// True only for Saved. Every other outcome, including Conflict, is a failure.
    /// </summary>
    public bool Ok => Outcome == NoticeSaveOutcome.Saved;
}

/// <summary>
/// Notices under the shared data folder.
///
///   clients/{gstin}/notices/{id}/notice.json
///   clients/{gstin}/notices/{id}/files/{stored}
///
/// Each notice is its own record, so two people editing two different notices
/// are two different leases and two different files.
/// </summary>
public sealed class NoticeStore
{
    private readonly DataPaths _paths;
    private readonly LeaseLock _lock;
    private readonly ILogger _log;

    public NoticeStore(DataPaths paths, LeaseLock leaseLock, ILogger log)
    {
        _paths = paths;
        _lock = leaseLock;
        _log = log;
    }

    /// <summary>
    /// The lock key for a notice's edit lease.
    ///
    /// Named here, not at the caller, because the caller has to start holding it;
    /// the lease that covers a *client* is a different key, and a user editing the
    /// contact details would otherwise be refused.
    /// </summary>
    public static string LockKey(string noticeId) => "notice-" + noticeId;

    public IReadOnlyList<Notice> ListAll()
    {
        // A missing root means nothing is filed yet. It is not created here.
        if (!Directory.Exists(_paths.ClientsRoot))
        {
            return [];
        }
        var all = new List<Notice>();
        foreach (var c in Directory.EnumerateDirectories(_paths.ClientsRoot))
        {
            // Client folders with no notices folder contribute nothing, because ReadDir checks for
            // it.
            all.AddRange(ReadDir(Path.Combine(c, "notices")));
        }
        return Sort(all);
    }

    /// <summary>
    /// Falls back to the raw text when it cannot be normalized.
    /// </summary>
    public IReadOnlyList<Notice> ListForClient(string gstin)
        => Sort(ReadDir(_paths.NoticesDir(Gstin.Normalize(gstin) ?? gstin)).ToList());

    public Notice? Get(string gstin, string id)
    {
        try
        {
            return AtomicFile.ReadJson<Notice>(_paths.NoticeFile(gstin, id));
        }
        catch (JsonException ex)
        {
            _log.Warning(ex, "notices: damaged notice file {Gstin}/{Id}", gstin, id);
            return null;
        }
    }

    /// <summary>
    /// Creates a notice with no files yet; add those with <see cref="AddFile"/>.
    /// </summary>
    /// <remarks>
    /// No lease is taken: the new folder's name is one nobody else knows.
    /// </remarks>
    public NoticeSaveResult Create(Notice notice, string actor)
    {
        // Works on a copy, so the caller's object keeps its own Id and Version.
        var n = Copy(notice);
        n.Gstin = Gstin.Normalize(n.Gstin) ?? "";
        if (!Gstin.IsValid(n.Gstin))
        {
            return new(NoticeSaveOutcome.Invalid, "Pick the client this notice is for.");
        }
        var problem = Validate(n);
        if (problem is not null)
        {
            return new(NoticeSaveOutcome.Invalid, problem);
        }
        if (!_paths.EnsureRoot())
        {
            return Unavailable();
        }

        // Any Id on the incoming notice is ignored.
        n.Id = NewId();
        n.CreatedAtUtc = n.UpdatedAtUtc = DateTime.UtcNow;
        n.CreatedBy = n.UpdatedBy = actor;
        // Starts at 1. SaveLocked raises it by one on each save and refuses a stale one.
        n.Version = 1;

        AtomicFile.WriteJson(_paths.NoticeFile(n.Gstin, n.Id), n);
        return new(NoticeSaveOutcome.Saved, Notice: n);
    }

    /// <summary>
    /// Saves the record; files are added through their own methods.
    /// </summary>
    public NoticeSaveResult Save(Notice notice, string actor)
        => Save(notice, actor, null);

    /// <summary>
    /// Takes the notice's edit lease: take one to open the form and edit it with
    /// <see cref="Save(Notice, string, LeaseLockHandle?)"/> for as long as it is open.
    /// </summary>
    public LeaseLockResult BeginEdit(Notice notice)
        => _lock.TryAcquire(LockKey(notice.Id), "edit notice");

    public NoticeSaveResult Save(Notice notice, string actor, LeaseLockHandle? held)
    {
        var problem = Validate(notice);
        if (problem is not null)
        {
            return new(NoticeSaveOutcome.Invalid, problem);
        }

        // The open form's own lease: already out of touch by however long the
        // person has had it open, and it must not be *replaced* by a fresh one
        // that would wait the same two seconds, invisibly.
        if (held is not null)
        {
            // A mismatched handle is a programming error, not something to show the user.
            if (held.Key != LockKey(notice.Id))
            {
                throw new ArgumentException("The lock held is for another notice.", nameof(held));
            }
            if (!held.Beat())
            {
                // Not "busy": nobody else is here. What we lost is touch with the
                // lock file, and a folder mapped to a drive that has just dropped
                // would say exactly that.
                return new(NoticeSaveOutcome.Busy,
                    "This PC lost its hold on the notice (it was out of touch with the " +
                    "shared folder for too long). Close it, open it again and redo the change.", null);
            }
            // The lease is already held and just refreshed, so no second acquisition is made.
            return SaveLocked(notice, actor);
        }

        NoticeSaveResult? result = null;
        // Waits up to two seconds for the lease. The callback runs only while it is held.
        var lease = _lock.Run(LockKey(notice.Id), "edit notice",
            () => { result = SaveLocked(notice, actor); },
            TimeSpan.FromSeconds(2));

        // Checked before Acquired, so an unreachable share is reported as a network problem, not
        // as someone else's edit.
        if (lease.Outcome == LockOutcome.ShareUnavailable)
        {
            return Unavailable();
        }
        if (!lease.Acquired)
        {
            return new(NoticeSaveOutcome.Busy,
                $"This notice is being edited on {lease.Holder?.MachineName} by " +
                $"{lease.Holder?.UserName}. Try again in a moment.");
        }
        // Acquired means the callback ran, so result is set.
        return result!;
    }

    /// <summary>Files a notice taken from the clipboard, which is bytes and no
    /// name on disk. The stored name embeds the hash.</summary>
    public NoticeSaveResult AddFile(Notice notice, byte[] content, string originalName, string kind,
        string actor, LeaseLockHandle? held = null)
    {
        var sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // GetFileName strips any directory part from the supplied name.
        return AddFileCore(notice, sha, Path.GetFileName(originalName),
            tmp => File.WriteAllBytes(tmp, content), kind, actor, held);
    }

    /// <summary>
    /// Copies a file into the notice's folder under a name that embeds its hash.
    /// </summary>
    public NoticeSaveResult AddFile(Notice notice, string sourcePath, string kind, string actor,
        LeaseLockHandle? held = null)
    {
        if (!File.Exists(sourcePath))
        {
            return new(NoticeSaveOutcome.Invalid, $"{sourcePath} was not found.");
        }

        // Hashed from the stream, so a large PDF is not read into memory.
        string sha;
        using (var fs = File.OpenRead(sourcePath))
        {
            sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        return AddFileCore(notice, sha, Path.GetFileName(sourcePath),
            tmp => File.Copy(sourcePath, tmp, overwrite: true), kind, actor, held);
    }

    private NoticeSaveResult AddFileCore(Notice notice, string sha, string original,
        Action<string> writeTemp, string kind, string actor, LeaseLockHandle? held)
    {
        if (!_paths.EnsureRoot())
        {
            return Unavailable();
        }
        if (string.IsNullOrWhiteSpace(original))
        {
            original = "document.pdf";
        }
        // Matched on content, not name: the same bytes under another name are refused too.
        if (notice.Files.Any(f => f.Sha256 == sha))
        {
            return new(NoticeSaveOutcome.Invalid, original + " is already filed with this notice.");
        }

        // The first 12 hex characters of the hash, then the cleaned name, for example
        // "3f9a0c1b2d4e-notice.pdf". Two different files that share a name get different stored
        // names.
        var stored = sha[..12] + "-" + DataPaths.SafeSegment(original);
        var dest = Path.Combine(_paths.NoticeFilesDir(notice.Gstin, notice.Id), stored);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // The same temp-and-move the shared files use, so a crash does not leave
        // a truncated PDF where a good one was going to be.
        var tmp = $"{dest}.{Environment.MachineName}.{Guid.NewGuid():N}.tmp";
        var existed = File.Exists(dest);
        writeTemp(tmp);
        File.Move(tmp, dest, overwrite: true);

        var n = Copy(notice);
        n.Files.Add(new NoticeFile
        {
            StoredName = stored, OriginalName = original, Sha256 = sha,
            SizeBytes = new FileInfo(dest).Length, Kind = kind, AddedAtUtc = DateTime.UtcNow,
            AddedBy = actor,
        });
        // Goes through the version check, so the notice passed in must be the version currently on
        // disk. A refused save takes back the file it brought, so none is left unlisted (a share
        // gone meanwhile keeps it).
        var saved = Save(n, actor, held);
        try { if (!saved.Ok && !existed) File.Delete(dest); }
        catch (IOException) { }
        return saved;
    }

    /// <summary>
    /// The path a file is opened from - always the copy in the data folder.
    /// </summary>
    public string FilePath(Notice notice, NoticeFile file)
        => Path.Combine(_paths.NoticeFilesDir(notice.Gstin, notice.Id), file.StoredName);

    private NoticeSaveResult SaveLocked(Notice notice, string actor)
    {
        // Re-read while the lease is held, so the version compare and the write cannot interleave
        // with another holder of the same lease.
        var current = Get(notice.Gstin, notice.Id);
        if (current is null)
        {
            return new(NoticeSaveOutcome.NotFound, "This notice no longer exists on the data folder.");
        }
        if (current.Version != notice.Version)
        {
            // The on-disk copy is returned so the caller can show whose change won.
            return new(NoticeSaveOutcome.Conflict,
                $"{current.UpdatedBy} changed this notice after you opened it. Close it and open it again to see their changes.",
                current);
        }

        var n = Copy(notice);
        // Creation fields always come from disk, never from the form.
        n.CreatedAtUtc = current.CreatedAtUtc;
        n.CreatedBy = current.CreatedBy;
        n.UpdatedAtUtc = DateTime.UtcNow;
        n.UpdatedBy = actor;
        // For example, version 3 on disk and in the form is written as 4. Another PC still holding
        // 3 then gets Conflict.
        n.Version = current.Version + 1;

        AtomicFile.WriteJson(_paths.NoticeFile(n.Gstin, n.Id), n);
        return new(NoticeSaveOutcome.Saved, Notice: n);
    }

    private static string? Validate(Notice n)
    {
        if (NoticeTypes.Find(n.FormType) is null)
        {
            return "Pick the notice form.";
        }
        if (NoticeStatus.All.All(s => s.Code != n.Status))
        {
            return "Unknown notice status.";
        }
        // Checked only when both dates are present. A due date on the issue date is allowed.
        if (n.IssueDate is { } issue && n.DueDate is { } due && due < issue)
        {
            return "The due date is before the issue date.";
        }
        if (n.AmountTax < 0 || n.AmountInterest < 0 || n.AmountPenalty < 0)
        {
            return "Amounts can't be negative.";
        }
        // A reply marked filed must carry its ARN.
        if (n.Status == "filed" && string.IsNullOrWhiteSpace(n.ReplyArn))
        {
            return "Enter the ARN of the filed reply.";
        }
        return null;
    }

    private IEnumerable<Notice> ReadDir(string noticesDir)
    {
        if (!Directory.Exists(noticesDir))
        {
            yield break;
        }
        foreach (var d in Directory.EnumerateDirectories(noticesDir))
        {
            Notice? n = null;
            try
            {
                n = AtomicFile.ReadJson<Notice>(Path.Combine(d, "notice.json"));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _log.Warning(ex, "notices: skipped unreadable {Dir}", d);
            }
            if (n is not null)
            {
                yield return n;
            }
        }
    }

    private static IReadOnlyList<Notice> Sort(List<Notice> list)
        => list.OrderByDescending(n => n.IssueDate ?? DateOnly.MinValue)
               .ThenByDescending(n => n.CreatedAtUtc).ToList();

    private static Notice Copy(Notice n)
        => JsonSerializer.Deserialize<Notice>(JsonSerializer.Serialize(n, AtomicFile.Json), AtomicFile.Json)!;

    private static string NewId()
        => $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant()}";

    private static NoticeSaveResult Unavailable()
        => new(NoticeSaveOutcome.ShareUnavailable,
            "The shared data folder can't be reached. Check the office network and try again.");
}
