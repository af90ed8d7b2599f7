using System.Text.Json;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>Storage for document requests. One file per notice, kept inside
/// that notice's folder so "the notice folder knows all of this" stays true.</summary>
public sealed class ClientRequests
{
    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;
    private readonly Serilog.ILogger _log;

    public ClientRequests(DataPaths paths, LeaseLock locks, Serilog.ILogger log)
    { _paths = paths; _locks = locks; _log = log; }

    /// <summary>
    /// There is one requests.json per notice folder, holding every request for that notice as a
    /// list.
    /// </summary>
    private string File(string gstin, string noticeId)
        => Path.Combine(_paths.NoticeDir(gstin, noticeId), "requests.json");

    public static string LockKey(string noticeId) => "requests-" + noticeId;

    /// <summary>Every document request for one notice. A damaged record reads as none, so it
    /// does not take the notices page down with it.</summary>
    public List<ClientRequest> ForNotice(string gstin, string noticeId)
        => Stored(gstin, noticeId) ?? new List<ClientRequest>();

    /// <summary>The notice's requests on file, or null (logged) when the file won't parse.</summary>
    private List<ClientRequest>? Stored(string gstin, string noticeId)
    {
        try
        {
            // A null read result is treated as no requests yet.
            return AtomicFile.ReadJson<List<ClientRequest>>(File(gstin, noticeId)) ?? new List<ClientRequest>();
        }
        catch (JsonException ex)
        {
            _log.Warning(ex, "requests: damaged file for {Notice}", noticeId);
            return null;
        }
    }

    /// <summary>Every request across the given GSTINs, for the client's own
    /// page: where they are the whole point of the list.</summary>
    public IEnumerable<ClientRequest> All(IEnumerable<string> gstins)
    {
        foreach (string gstin in gstins)
        {
            string notices = _paths.NoticesDir(gstin);
            if (!Directory.Exists(notices)) continue;
            foreach (string dir in Directory.EnumerateDirectories(notices))
            {
                // Folders without a requests file are skipped without a read. The folder name is
                // taken as the notice id.
                if (!System.IO.File.Exists(Path.Combine(dir, "requests.json"))) continue;
                foreach (ClientRequest r in ForNotice(gstin, Path.GetFileName(dir)))
                    yield return r;
            }
        }
    }

    /// <summary>Applies a change under the notice's lease so two PCs cannot
    /// clobber each other. Returns null on success or a user-facing error.</summary>
    public string? Change(string gstin, string noticeId, Func<List<ClientRequest>, string?> change)
    {
        // This is set inside the leased action, so the callback's error can still be returned
        // after the lease ends.
        string? error = null;
        LeaseLockResult r = _locks.Run(LockKey(noticeId), "client requests", () =>
        {
            // Read without ForNotice's fallback: a file that won't parse is left as it is, not
            // replaced by a list that has lost every earlier request.
            List<ClientRequest>? all = Stored(gstin, noticeId);
            if (all is null) { error = "This notice's requests file is damaged, so nothing was changed."; return; }
            error = change(all);
            // The list is re-read inside the lease, so another PC's earlier write is kept. Nothing
            // is written when the callback returns an error.
            if (error == null) AtomicFile.WriteJson(File(gstin, noticeId), all);
        }, TimeSpan.FromSeconds(10));
        // This is checked before Acquired, so an unreachable share gets its own message rather
        // than the busy one.
        if (r.Outcome == LockOutcome.ShareUnavailable)
            return "The shared data folder can't be reached. Check the office network and try again.";
        // The lease was not obtained within 10 seconds.
        return !r.Acquired ? "Another PC is updating this notice's requests. Try again in a moment." : error;
    }

    /// <summary>Creates the request and, when sending now, the reminder plan.
    /// Declining to send now keeps a draft that can be sent later, which is
    /// the common case: prepare the list, ring the client, then click send.</summary>
    public (ClientRequest? request, string? error) Create(Notice notice, ClientProfile client,
        IReadOnlyList<RequestItem> items, string message, IReadOnlyList<EscalationStep> escalation,
        bool sendNow, string actor, DateTime? nowUtc = null)
    {
        if (notice.DueDate is not { } due) return (null, "Set the notice's reply due date first.");
        if (items.Count == 0) return (null, "Tick at least one document or approval.");
        DateTime now = nowUtc ?? DateTime.UtcNow;
        // Items with no date, or with a date after the reply due date, fall back to the send-by
        // date worked out from today's local date.
        DateOnly fallback = SendBy(due, DateOnly.FromDateTime(now.ToLocalTime()));

        var r = new ClientRequest
        {
            Id = $"{now:yyyyMMddHHmmssfff}-{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(2)).ToLowerInvariant()}",
            Gstin = notice.Gstin,
            NoticeId = notice.Id,
            DueDate = due,
            Message = message.Trim(),
            CreatedBy = actor,
            CreatedAtUtc = now,
            Items = items.Select((it, i) =>
            {
                // The caller's item objects are numbered and changed in place, not copied.
                it.Seq = i + 1;
                // an ask can't be needed later than the reply it supports
                it.DueDate = it.DueDate is { } d && d <= due ? d : fallback;
                it.UpdatedAtUtc = now;
                if (it.Kind == "approval" && it.Why.Length == 0) it.Why = "Your approval is needed";
                return it;
            }).ToList()
        };
        // A draft has no reminders. The plan is only made when sending.
        if (sendNow) r.Reminders = Plan(due, client, escalation, now);

        string? writeError = Change(notice.Gstin, notice.Id, all => { all.Add(r); return null; });
        // On a write error the request is not returned, even though it was built.
        return writeError != null ? (null, writeError) : (r, null);
    }

    /// <summary>The date the client is asked to send by: five days before the
    /// due date, but not sooner than two days from today, and never after the
    /// due date.</summary>
    public static DateOnly SendBy(DateOnly due, DateOnly today)
    {
        DateOnly fiveDaysBefore = due.AddDays(-5);
        DateOnly soon = today.AddDays(2);
        // Worked example with a due date of 20 Mar. Today 1 Mar gives 15 Mar, today 17 Mar gives
        // 19 Mar, and today 19 Mar or later gives 20 Mar.
        return fiveDaysBefore >= soon ? fiveDaysBefore : soon < due ? soon : due;
    }

    /// <summary>Initial ask on the main channel, then the escalation steps as
    /// they fall. A channel the client has no contact for is missing rather
    /// than scheduled, so nothing can "send" into a void.</summary>
    public static List<Reminder> Plan(DateOnly due, ClientProfile client,
        IReadOnlyList<EscalationStep> escalation, DateTime nowUtc)
    {
        var contacts = client.EffectiveContacts;
        bool hasMail = contacts.Any(c => c.ReceivesRequests && c.Email.Length > 0);
        bool hasWa = contacts.Any(c => c.ReceivesRequests && c.Phone.Length > 0);
        bool hasBoss = contacts.Any(c => c.ReceivesEscalation && c.Phone.Length > 0);

        Reminder NewReminder(string step, string channel, int tone, DateTime at) => new()
        {
            Id = step + "-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3)).ToLowerInvariant(),
            Step = step, Channel = channel, Tone = tone, ScheduledForUtc = at
        };

        var plan = new List<Reminder>();
        // Email and WhatsApp can both go out at once. A call task is planned only when neither
        // channel has a contact.
        if (hasMail) plan.Add(NewReminder("initial_email", "email", 1, nowUtc));
        if (hasWa) plan.Add(NewReminder("initial_whatsapp", "whatsapp", 1, nowUtc));
        if (plan.Count == 0) plan.Add(NewReminder("initial_call", "call_task", 1, nowUtc));

        foreach (EscalationStep step in escalation)
        {
            // Offset counts days before the due date, sent at 10:00 local time. For example,
            // offset 3 on a 20 Mar due date is 17 Mar 10:00.
            DateTime at = due.AddDays(-step.Offset)
                .ToDateTime(new TimeOnly(10, 0), DateTimeKind.Local).ToUniversalTime();
            // Steps whose time has already passed are dropped, not sent late.
            if (at <= nowUtc) continue;
            // Only these three channels depend on contacts. A step on any other channel is planned
            // whatever the contacts.
            if (step.Channel == "email" && !hasMail) continue;
            if (step.Channel == "whatsapp" && !hasWa) continue;
            if (step.Channel == "whatsapp_director" && !hasBoss) continue;
            plan.Add(NewReminder(step.Step, step.Channel, step.Tone, at));
        }
        return plan;
    }

    /// <summary>Composes the message body (or the staff task) for a reminder.
    /// Counts and days are evaluated now, so a body is never stale.</summary>
    public static (string subject, string body) Compose(MessageContext c, string channel, int tone)
    {
        string due = c.DueDate.ToString("dd MMM yyyy");
        int days = c.DueDate.DayNumber - c.Today.DayNumber;
        // Worked example with a due date of 20 Mar. Today 17 Mar gives "3 days from now", and
        // today 22 Mar gives "2 days ago".
        string when = days > 1 ? $"{days} days from now" : days == 1 ? "tomorrow" : days == 0 ? "today" : $"{-days} days ago";
        string form = "GST notice " + c.Form + (c.Ref.Length > 0 ? " (" + c.Ref + ")" : "");
        // This is recomputed from today, so the asked-by date moves later as the due date nears,
        // but never past it.
        string by = SendBy(c.DueDate, c.Today).ToString("dd MMM yyyy");
        // Zero or negative amounts use the generic warning.
        string stake = c.Amount > 0
            ? " Without these documents, " + Returns.Money.Short(c.Amount) + " may have to be paid with interest."
            : " Without these documents the reply may not be accepted.";
        string list = string.Join("\n", c.PendingLabels.Select((l, i) => $"{i + 1}. {l}"));
        string how = c.Mailbox.Length > 0
            ? "Please email them to " + c.Mailbox + " (or reply to this message with them attached)."
            : "Please send them to us by email or WhatsApp.";
        // The note typed for the client goes into the first ask, and only by email: WhatsApp
        // sends an approved template.
        string note = channel == "email" && c.Note.Length > 0 ? "\n\n" + c.Note : "";

        // Staff-facing channels return here, without a greeting or the firm's name.
        if (channel == "partner_alert")
            return ($"Partner alert: {c.ClientName} · {c.Form} reply due {due}",
                $"{c.ClientName}: {form} reply is due on {due} ({when}). {c.Pending} of {c.Total} documents are still pending after {c.SentCount} reminder(s). Please call the client or decide how to proceed.");

        if (channel == "call_task")
        {
            string who = c.ContactName.Length > 0 ? c.ContactName : c.ClientName;
            return ("Call " + c.ClientName + " about " + c.Form,
                $"Call {who}: {c.Pending} of {c.Total} documents for {form} are pending; reply due {due} ({when}).");
        }

        string greet = "Dear " + (c.ContactName.Length > 0 ? c.ContactName : channel == "whatsapp_director" ? "Sir/Madam" : c.ClientName);
        // The first arm also takes tone 0 and below. Tone 2 is a reminder, and anything above 2 is
        // urgent and adds the stake line.
        string body = tone switch
        {
            _ when tone <= 1 => $"{greet}, we have received {form} for {c.ClientName}. The reply is due on {due}. To prepare it, please send us the following by {by}:\n{list}\n{how}{note}",
            2 => $"{greet}, reminder: {c.Pending} of {c.Total} documents for {form} ({c.ClientName}) are still pending. The reply is due on {due}, {when}. Still needed:\n{list}\n{how}",
            _ => $"{greet}, urgent: {c.Pending} of {c.Total} documents for {form} ({c.ClientName}) are still pending and the reply is due on {due}, {when}.{stake} Still needed:\n{list}\n{how}"
        };
        // Only the urgent tone gets the subject prefix. Every client message ends with the firm
        // name.
        return ((tone >= 3 ? "Urgent: " : "") + $"Documents needed for {form} · {c.ClientName}",
            body + "\n\n" + c.FirmName);
    }
}
