/*
 * Polls a configured IMAP folder for unseen messages and files their PDF and image attachments,
 * either against a client's newest open request or as new notices. PollAsync loads the settings
 * once, takes up to 50 unseen UIDs and passes each message to Handle, marking it Seen only when
 * Handle returns without throwing. Handle claims each message with a marker file so repeats are
 * skipped, then calls HandleCore and appends the outcome to a monthly JSON-lines log that Recent
 * reads back. TestAsync is a separate read-only connection check.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Serilog;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// Turns the practice mailbox into GST Guard's intake lane. A client emails a
/// scanned notice or a reply to a request nudge; the attachments land in the
/// right place with who-sent-it and a timestamp.
///
/// The job never deletes anything in the mailbox. Messages are matched by
/// Message-ID against a small local ledger, so running the poll twice never
/// files the same notice twice.
/// </summary>
public sealed class MailboxJob
{
    // A match in the subject beats a guess made by looking through the body.
    private static readonly Regex GstinRe = new(
        @"\b\d{2}[A-Z]{5}\d{4}[A-Z][0-9A-Z]Z[0-9A-Z]\b", RegexOptions.Compiled);

    private readonly DataPaths _paths;
    private readonly ClientStore _clients;
    private readonly NoticeStore _notices;
    private readonly ClientRequests _requests;
    private readonly PracticeSettingsStore _settings;
    private readonly PracticeUsers _users;
    private readonly AuditLog _audit;
    private readonly ILogger _log;

    // A logo or a tracking pixel arrives as an image too; nothing legitimate to a
    // GST notice is smaller than this.
    private const int MinImageBytes = 30 * 1024;

    public MailboxJob(DataPaths paths, ClientStore clients, NoticeStore notices,
        ClientRequests requests, PracticeSettingsStore settings, PracticeUsers users,
        AuditLog audit, ILogger log)
    {
        _paths = paths;
        _clients = clients;
        _notices = notices;
        _requests = requests;
        _settings = settings;
        _users = users;
        _audit = audit;
        _log = log;
    }

    /// <summary>
    /// Marker files go in the "seen" subfolder and monthly logs sit directly here; Recent's
    /// non-recursive "*.jsonl" search never reads the markers.
    /// </summary>
    private string Dir => Path.Combine(_paths.Common, "mailbox");

    /// <summary>Poll once. Returns how many new messages were handled.</summary>
    public async Task<int> PollAsync(CancellationToken ct = default)
    {
        // The settings are read once per poll and passed to every Handle call, so edits made
        // during a pass apply from the next poll.
        var settings = _settings.Load();
        if (!settings.Mailbox.Configured)
            return 0;

        using var client = new ImapClient { Timeout = 60_000 };
        // When Ssl is false, StartTlsWhenAvailable upgrades only if the server offers it, so the
        // session may stay unencrypted.
        await client.ConnectAsync(settings.Mailbox.Host, settings.Mailbox.Port,
            settings.Mailbox.Ssl ? MailKit.Security.SecureSocketOptions.SslOnConnect
                                 : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, ct);
        await client.AuthenticateAsync(settings.Mailbox.User,
            _settings.Unseal(settings.Mailbox.PasswordSealed), ct);

        // An empty folder name falls back to INBOX, matching TestAsync.
        var folder = await client.GetFolderAsync(
            settings.Mailbox.Folder.Length > 0 ? settings.Mailbox.Folder : "INBOX", ct);
        // Read-write access is needed because handled messages get the Seen flag.
        await folder.OpenAsync(FolderAccess.ReadWrite, ct);

        var handled = 0;
        var unread = await folder.SearchAsync(SearchQuery.NotSeen, ct);

        // Take a bounded number per pass; the rest wait for the next one.
        foreach (var uid in unread.Take(50))
        {
            var msg = await folder.GetMessageAsync(uid, ct);
            try
            {
                // A message whose marker already exists returns an "already_handled" entry without
                // throwing, so it is counted and flagged Seen like a new one.
                Handle(msg, settings);
                handled++;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                // Left unread, so the next poll tries it again.
                _log.Warning(ex, "mailbox: a message could not be handled");
                // Any other exception type ends the whole pass, and the remaining messages wait
                // for the next poll.
                continue;
            }

            // The flag is set only after Handle succeeds; if the process stops between the two,
            // the marker file stops the message being filed again.
            await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
        }

        await client.DisconnectAsync(true, ct);
        return handled;
    }

    public MailboxEntry Handle(MimeKit.MimeMessage msg, PracticeSettings s)
    {
        // Message-ID is the only thing that survives forwarding unchanged.
        var id = msg.MessageId;
        // Without a Message-ID, the id is the SHA-256 hex of the whole message text, so
        // byte-identical resends map to the same id.
        if (string.IsNullOrEmpty(id))
            id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(msg.ToString())));

        // The marker name is the first 32 of the 64 hex digits of a SHA-256 over the id, so any
        // id, whatever its characters, gives a fixed-length file name.
        var seenMarker = Path.Combine(Dir, "seen", DataPaths.SafeSegment(
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32]));
        Directory.CreateDirectory(Path.GetDirectoryName(seenMarker)!);
        // CreateNew throws when the file exists, so the check and the claim are one step. This
        // early entry has an empty sender and is not written to the log.
        try { using (new FileStream(seenMarker, FileMode.CreateNew)) { } }
        catch (IOException) { return new MailboxEntry(DateTime.UtcNow, "", msg.Subject ?? "", "already_handled", ""); }

        // The first From address, lower-cased, or empty when there is none.
        var from = msg.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? "";
        var subject = msg.Subject ?? "";

        MailboxEntry entry;
        // A message that fails part-way loses its marker, so a later poll handles it again.
        try { entry = HandleCore(msg, s, from, subject); }
        catch { File.Delete(seenMarker); throw; }
        try
        {
            // One log file per UTC month, named yyyy-MM.jsonl. A write failure is only logged; the
            // marker stays and the message is not handled again.
            File.AppendAllText(Path.Combine(Dir, $"{DateTime.UtcNow:yyyy-MM}.jsonl"),
                JsonSerializer.Serialize(entry) + Environment.NewLine);
        }
        catch (IOException ex)
        {
            _log.Warning(ex, "mailbox: could not write the log");
        }
        return entry;
    }

    private MailboxEntry HandleCore(MimeKit.MimeMessage msg, PracticeSettings s, string from, string subject)
    {
        MailboxEntry Done(string result, string detail = "") => new(DateTime.UtcNow, from, subject, result, detail);

        // Active practice users are matched by address, ignoring case.
        var known = _users.All().FirstOrDefault(u => u.Active && u.Email.Equals(from, StringComparison.OrdinalIgnoreCase));
        // The first active client with a contact at this address wins, even if several clients
        // share it.
        var client = _clients.Active.FirstOrDefault(c => c.EffectiveContacts.Any(x => x.Email.Equals(from, StringComparison.OrdinalIgnoreCase)));
        var allowDomain = s.Mailbox.AllowedDomains
            .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().TrimStart('@').ToLowerInvariant())
            .Contains((from.Split('@').LastOrDefault() ?? ""));

        if (known is null && client is null && !allowDomain)
        {
            _audit?.Write("Responses inbox", "email.rejected_sender", "mailbox", from, subject);
            return Done("sender_not_allowed");
        }

        // Images under 30 KB are dropped (a 12 KB PNG logo is skipped), while PDFs of any size are
        // kept. At most 10 files survive the filter, and unnamed parts are called document.pdf.
        var files = msg.Attachments.OfType<MimeKit.MimePart>()
            .Where(p => p.ContentType.MimeType is "application/pdf" or "image/png" or "image/jpeg" or "image/webp")
            .Select(p => { using var ms = new MemoryStream(); p.Content?.DecodeTo(ms); return (Name: p.FileName ?? "document.pdf", Data: ms.ToArray(), IsPdf: p.ContentType.MimeType == "application/pdf"); })
            .Where(f => f.IsPdf || f.Data.Length >= MinImageBytes)
            .Take(10)
            .ToList();

        if (files.Count == 0)
            return Done("no_attachment");

        // A client replying to an open request lands against that request.
        if (client is not null && known is null)
        {
            // Only a client contact who is not also a practice user reaches this branch; it uses
            // the newest open request for that GSTIN.
            var open = _requests.All([client.Gstin])
                .Where(r => r.Status == "open")
                .OrderByDescending(r => r.CreatedAtUtc)
                .FirstOrDefault();

            if (open is not null)
            {
                // If the request's notice no longer exists, the message falls through to the
                // new-notice path.
                var notice = _notices.Get(client.Gstin, open.NoticeId);
                if (notice is not null)
                {
                    var filed = new List<InboxFile>();
                    foreach (var f in files)
                    {
                        // Each AddFile returns an updated notice, which is carried forward so the
                        // next file is added to the latest copy.
                        var result = _notices.AddFile(notice, f.Data, f.Name, "client-document", "email " + from);
                        if (!result.Ok) continue;
                        notice = result.Notice!;
                        // The stored name is taken from the last file with the same original name,
                        // so repeated names resolve to the newest copy.
                        var stored = notice.Files.LastOrDefault(x => x.OriginalName == Path.GetFileName(f.Name))?.StoredName;
                        if (stored is not null)
                            filed.Add(new InboxFile { StoredName = stored, OriginalName = f.Name, From = from, Subject = subject, ReceivedAtUtc = DateTime.UtcNow });
                    }

                    // The callback returns null on success or an error text; "gone" means the
                    // request was removed meanwhile. The files are already on the notice either
                    // way.
                    var error = _requests.Change(client.Gstin, open.NoticeId, all =>
                    {
                        var r = all.FirstOrDefault(x => x.Id == open.Id);
                        if (r is null) return "gone";
                        r.Inbox.AddRange(filed);
                        return null;
                    });

                    _audit?.Write("Responses inbox", "request.documents_emailed", "notice", open.NoticeId,
                        $"{filed.Count} file(s) from {from}");
                    return Done(error is null ? "client_documents" : "failed", $"{filed.Count} file(s) for {client.LegalName}{(error is not null ? ": " + error : "")}");
                }
            }
        }

        // Otherwise: a new scanned notice. Put the client's GSTIN in the subject;
        // without it the job does not guess — a misfiled notice is worse than a
        // notice waiting for a human.
        var target = client ?? FindClientInText(subject + "\n" + msg.TextBody);
        if (target is null)
            return Done("no_client", "Put the client's GSTIN in the subject so GST Guard knows whose notice it is.");

        // Each attachment becomes its own notice, so three files give three notices.
        var created = 0;
        foreach (var f in files)
        {
            var result = _notices.Create(new Notice
            {
                Gstin = target.Gstin,
                Source = "email",
                IssueDate = DateOnly.FromDateTime(DateTime.Today),
                Status = "received",
                Summary = "Emailed by " + from + ": " + subject,
            }, "email " + from);
            if (!result.Ok) continue;

            var file = _notices.AddFile(result.Notice!, f.Data, f.Name, "notice", "email " + from);
            // A notice counts as created even when its file could not be attached.
            created++;
            _audit?.Write("Responses inbox", "notice.from_email", "notice", result.Notice!.Id, $"{f.Name} from {from}");
            if (!file.Ok) _log.Warning("mailbox: notice created without its file: {Error}", file.Message);
        }

        return Done(created > 0 ? "notices_created" : "failed", $"{created} notice(s) for {target.LegalName}");
    }

    /// <summary>Connects to the practice's inbox and reports the message counts so
    /// you can confirm the settings work without waiting for a client to email you.</summary>
    public static async Task<string> TestAsync(MailboxSettings m, string password, CancellationToken ct = default)
    {
        using var client = new MailKit.Net.Imap.ImapClient { Timeout = 30000 };
        await client.ConnectAsync(m.Host, m.Port, m.Ssl ? MailKit.Security.SecureSocketOptions.SslOnConnect
            : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, ct);
        await client.AuthenticateAsync(m.User, password, ct);
        var folder = await client.GetFolderAsync(m.Folder.Length > 0 ? m.Folder : "INBOX", ct);
        // Opening the folder read-only leaves every flag unchanged.
        await folder.OpenAsync(MailKit.FolderAccess.ReadOnly, ct);
        var unread = await folder.SearchAsync(MailKit.Search.SearchQuery.NotSeen, ct);
        await client.DisconnectAsync(true, ct);
        // folder.Count is the total number of messages in the folder, read and unread.
        return $"Connected: {folder.Count} messages, {unread.Count} unread.";
    }

    private ClientProfile? FindClientInText(string text)
    {
        // The text is upper-cased so a GSTIN typed in lowercase still matches. The first match
        // that belongs to a non-archived client is used.
        foreach (Match m in GstinRe.Matches(text.ToUpperInvariant()))
        {
            var c = _clients.Find(m.Value);
            if (c is { Archived: false }) return c;
        }

        return null;
    }

    public IReadOnlyList<MailboxEntry> Recent(int max = 100)
    {
        if (!Directory.Exists(Dir)) return Array.Empty<MailboxEntry>();

        var all = new List<MailboxEntry>();
        // The yyyy-MM names sort in time order, so only the two newest months are read; max is
        // applied after merging them.
        foreach (var f in Directory.EnumerateFiles(Dir, "*.jsonl").OrderByDescending(x => x).Take(2))
            foreach (var line in File.ReadAllLines(f))
            {
                // Malformed lines are skipped rather than failing the whole listing.
                try { var e = JsonSerializer.Deserialize<MailboxEntry>(line); if (e is not null) all.Add(e); }
                catch (JsonException) { }
            }

        return all.OrderByDescending(e => e.AtUtc).Take(max).ToList();
    }
}
