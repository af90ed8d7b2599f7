using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// One email each morning to each active person with an email address: what needs them today.
/// A person only sees notices they own, apart from partners.
/// </summary>
public sealed class DigestJob
{
    /// <summary>The time the digest is meant to go out, on the firm's own clock.</summary>
    public static readonly TimeOnly SendAt = new(8, 30);

    private readonly DataPaths _paths;
    private readonly ClientStore _clients;
    private readonly NoticeStore _notices;
    private readonly ClientRequests _requests;
    private readonly NoticeFetcher _portal;
    private readonly PracticeSettingsStore _settings;
    private readonly PracticeUsers _users;
    private readonly ILogger _log;
    private readonly Func<PracticeSettings, IMessenger> _messenger;

    public DigestJob(DataPaths paths, ClientStore clients, NoticeStore notices, ClientRequests requests,
        NoticeFetcher portal, PracticeSettingsStore settings, PracticeUsers users, ILogger log,
        Func<PracticeSettings, IMessenger>? messenger = null)
    {
        _paths = paths;
        _clients = clients;
        _notices = notices;
        _requests = requests;
        _portal = portal;
        _settings = settings;
        _users = users;
        _log = log;
        _messenger = messenger ?? (s => new Messenger(s, settings));
    }

    /// <summary>What is worth a person's morning, grouped and ordered. Only sections with something in them.</summary>
    public List<(string Heading, List<string> Lines)> Build(PracticeUser user, DateOnly today)
    {
        // Gstin must be unique across clients. A duplicate makes ToDictionary throw, and that
        // person's digest is then dropped by the catch in TickAsync.
        var names = _clients.All.ToDictionary(c => c.Gstin, c => c.LegalName);
        var mine = !user.IsPartner;

        string Label(Notices.Notice n, string extra) =>
            $"{names.GetValueOrDefault(n.Gstin) ?? n.Gstin} · {n.FormType}{(n.ReferenceNo.Length > 0 ? " " + n.ReferenceNo : "")} · {extra}";

        // The notices this person should see, found before any section is built.
        var all = _notices.ListAll().Where(n => !mine || n.Owner.Equals(user.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        var active = all.Where(n => NoticeStatus.Active.Contains(n.Status)).ToList();

        var sections = new List<(string, List<string>)>();

        // What is overdue is ahead of everything else.
        var overdue = active.Where(n => n.DueDate is { } d && d < today).OrderBy(n => n.DueDate).ToList();
        if (overdue.Count > 0)
            sections.Add(($"Overdue ({overdue.Count})", overdue.Select(n => Label(n, $"was due {n.DueDate:dd MMM yyyy}")).ToList()));

        // The window runs from today through today plus 3, inclusive: for 10 May that is 10–13
        // May. Overdue is strictly before today, so no notice lands in both.
        var soon = active.Where(n => n.DueDate is { } d && d >= today && d <= today.AddDays(3)).OrderBy(n => n.DueDate).ToList();
        if (soon.Count > 0)
            sections.Add(($"Due in the next 3 days ({soon.Count})",
                soon.Select(n => Label(n, $"due {n.DueDate:dd MMM yyyy}{(n.AmountTotal > 0 ? " · " + Money.Short(n.AmountTotal) : "")}")).ToList()));

        // New notices found while nobody was looking — only the whole-firm digest lists them.
        if (!mine)
        {
            var fresh = all.Where(n => n.Status is "received" or "parsed").ToList();
            if (fresh.Count > 0)
                sections.Add(($"New notices to confirm ({fresh.Count})",
                    fresh.Select(n => Label(n, n.Source == "portal" ? "from the GST portal" : n.Source == "email" ? "from email" : "added by hand")).ToList()));
        }

        // Client upload links.
        var ids = all.Select(n => n.Id).ToHashSet();
        // Only open requests of active clients, tied to a notice this person can see.
        var open = _requests.All(_clients.Active.Select(c => c.Gstin))
            .Where(r => r.Status == "open" && ids.Contains(r.NoticeId)).ToList();
        var uploads = open.Where(r => r.Inbox.Any(f => !f.Reviewed) || r.Received > 0).ToList();
        if (uploads.Count > 0)
            sections.Add(($"Client documents to review ({uploads.Count})", uploads.Select(r =>
                $"{names.GetValueOrDefault(r.Gstin) ?? r.Gstin} · {r.Inbox.Count(f => !f.Reviewed) + r.Received} document(s)").ToList()));

        // Follow-ups waiting on a person — kept back, needs an email, or came back undelivered.
        var waiting = open.SelectMany(r => r.Reminders.Where(x => x.Status is "manual" or "failed")
            .Select(x => (r, x))).ToList();
        if (waiting.Count > 0)
            sections.Add(($"Follow-ups waiting for a person ({waiting.Count})",
                waiting.Select(t => $"{names.GetValueOrDefault(t.r.Gstin) ?? t.r.Gstin} · {EscalationStep.ChannelLabel(t.x.Channel)}").ToList()));

        // The portal, for the people who look after it.
        if (!mine)
        {
            var stale = _clients.Active.Count(c =>
            {
                var last = _portal.LastCheck(c.Gstin);
                // A client never checked counts as stale.
                return last is null || last.StartedAtUtc < DateTime.UtcNow.AddDays(-7);
            });
            if (stale > 0) sections.Add(("GST portal", new List<string> { $"{stale} client(s) not checked on the GST portal in the last 7 days" }));
        }

        return sections;
    }

    /// <summary>The text of the morning email, in plain text.</summary>
    public static string Render(string firmName, PracticeUser user, List<(string Heading, List<string> Lines)> sections) =>
        $"Good morning {user.Name.Split(' ')[0]},\n\nHere is what needs attention in GST Guard today.\n\n" +
        string.Join("\n\n", sections.Select(s => s.Heading + "\n" + string.Join("\n", s.Lines.Select(l => "  - " + l)))) +
        $"\n\n{firmName} · GST Guard";

    /// <summary>Sends today's digest, once, however many times the scheduler gets there.</summary>
    public async Task<int> TickAsync(DateTime nowLocal, CancellationToken ct = default)
    {
        // Before 08:30 local time this returns without writing the claim file, so a later tick the
        // same day can still send.
        if (TimeOnly.FromDateTime(nowLocal) < SendAt) return 0;
        var settings = _settings.Load();
        // Disabled or not-ready email also returns before the claim, so fixing the settings later
        // the same morning still gets today's digest out.
        if (!settings.DigestEnabled) return 0;
        var messenger = _messenger(settings);
        if (!messenger.EmailReady) return 0;

        var today = DateOnly.FromDateTime(nowLocal);
        // One claim file per local date. CreateNew fails when it already exists, so only the first
        // run past this point sends that day. Any other IOException here also skips the day.
        var claim = Path.Combine(_paths.Common, "digest", today.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(Path.GetDirectoryName(claim)!);
        try { using var _ = new FileStream(claim, FileMode.CreateNew); }
        catch (IOException) { return 0; } // an earlier run got there first

        var sent = new List<string>();
        foreach (var u in _users.All().Where(u => u.Active && u.Email.Length > 0))
        {
            try
            {
                var sections = Build(u, today);
                var lines = sections.Sum(s => s.Lines.Count);
                // A person with nothing to see gets no email, but the day is still claimed.
                if (lines == 0) continue;
                await messenger.SendEmailAsync(u.Email, $"GST Guard · {lines} item(s) need attention today",
                    Render(settings.FirmName.Length > 0 ? settings.FirmName : "Your practice", u, sections), ct);
                sent.Add(u.Email);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Warning(e, "digest to {User} failed", u.Name);
            }
        }
        // The claim file ends up listing the addresses that were sent to.
        File.WriteAllText(claim, string.Join(Environment.NewLine, sent));
        return sent.Count;
    }
}
