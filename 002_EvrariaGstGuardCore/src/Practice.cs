using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Jobs;
using Evraria.GstGuard.Core.Licensing;
using Evraria.GstGuard.Core.Notices;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Portal;
using Evraria.GstGuard.Core.Requests;
using Evraria.GstGuard.Core.Returns;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core;

/// <summary>
/// Wires the practice-wide services (the shared data store, file locks and the
/// client register). Intended to be created once when the desktop app starts.
/// </summary>
public sealed class Practice : IDisposable
{
    /// <summary>
    /// Construction order matters. Paths feeds Identity, and both feed Locks. Locks comes before
    /// every store that takes it, and Returns before Risks, ReturnsSync and Recon. The job stores
    /// come before the jobs, and all of these come before the job registrations that use them.
    /// Reminders get UTC time; housekeeping and the digest get local time.
    /// </summary>
    public Practice(AppSettings settings, ILogger log, IClientSlots? slots = null,
                    Licence? licence = null)
    {
        Settings = settings;
        Licence = licence;
        // With no slot limit supplied, the client register is not capped.
        Slots = slots ?? new UnlimitedClientSlots();
        // The token is read when the relay is called. Licence is fixed at construction, so a null
        // licence stays null for this instance.
        NoticeReader = new NoticeReader(settings.OcrRelayUrl, () => Licence?.Token);
        Paths = settings.CreatePaths();
        Identity = MachineIdentity.Load(Paths);
        Locks = new LeaseLock(Paths, Identity, log, settings.LeaseSeconds, settings.HeartbeatSeconds);
        Clients = new ClientStore(Paths, Locks, Slots);
        Notices = new NoticeStore(Paths, Locks, log);
        Audit = new AuditLog(Paths, Identity, log);
        Jobs = new BackgroundJobs(Locks, log);
        PortalLogins = new PortalLogins(Paths.LocalDataDirectory);
        PortalSessions = new PortalSessions(() => new GstPortalClient(log));
        Portal = new NoticeFetcher(Paths, Locks, Notices, Audit, log);
        Returns = new ReturnsStore(Paths, log);
        Risks = new RiskRadar(Paths, Locks, Returns, log);
        ReturnsSync = new ReturnsSync(Returns, Risks, Locks, Audit, log);
        Recon = new PurchaseRecon(Paths, Returns, log);
        OfficeSettings = new PracticeSettingsStore(Paths, Locks);
        Users = new PracticeUsers(Paths, Locks);
        Requests = new ClientRequests(Paths, Locks, log);
        Reminders = new ReminderJob(Clients, Notices, Requests, OfficeSettings, Users, Audit, log);
        Mailbox = new MailboxJob(Paths, Clients, Notices, Requests, OfficeSettings, Users, Audit, log);
        Digest = new DigestJob(Paths, Clients, Notices, Requests, Portal, OfficeSettings, Users, log);
        Housekeeping = new HousekeepingJob(Paths, OfficeSettings, Notices, log);
        Drafts = new ReplyDrafts(Paths, Locks, Notices, log);
        DraftService = new OcrServerDrafts(settings.OcrRelayUrl, () => Licence?.Token);
        // If the user list cannot be read or written, a user is built for this session from the
        // current account and is not stored. CurrentUser is never null after this.
        try { CurrentUser = Users.EnsureCurrent(Identity.UserName); }
        catch (IOException) { CurrentUser = new PracticeUser { WindowsAccount = PracticeUsers.CurrentAccount, Name = Identity.UserName }; }

        // Every minute: send the reminders that are due.
        Jobs.Register("reminders", TimeSpan.FromMinutes(1),
            ct => Reminders.TickAsync(DateTime.UtcNow, ct).GetAwaiter().GetResult());

        // Every five minutes: poll the mailbox for client replies.
        Jobs.Register("mailbox", TimeSpan.FromMinutes(5),
            ct => Mailbox.PollAsync(ct).GetAwaiter().GetResult());

        // Hourly: housekeeping of the data folder, recorded in the audit log
        // when it did something.
        Jobs.Register("housekeeping", TimeSpan.FromHours(1),
            _ => { var r = Housekeeping.Tick(DateTime.Now, "GST Guard",
                       Identity.MachineName);
                   // Housekeeping is audited only when it returned a result.
                   if (r is not null) Audit.Write("GST Guard", "housekeeping.run",
                       "practice", "data folder", r.Summary); });

        // Every five minutes: the scheduled digest.
        Jobs.Register("digest", TimeSpan.FromMinutes(5),
            ct => Digest.TickAsync(DateTime.Now, ct).GetAwaiter().GetResult());
    }

    public AppSettings Settings { get; }

    /// <summary>The signed licence in force; null until one has been supplied.</summary>
    public Licence? Licence { get; }

    /// <summary>The client count licensed.</summary>
    public IClientSlots Slots { get; }

    /// <summary>Reads notices into fields through the OCR relay.</summary>
    public NoticeReader NoticeReader { get; }
    public DataPaths Paths { get; }
    public LockIdentity Identity { get; }
    public LeaseLock Locks { get; }
    public ClientStore Clients { get; }
    public NoticeStore Notices { get; }
    public AuditLog Audit { get; }
    public BackgroundJobs Jobs { get; }
    public PortalLogins PortalLogins { get; }

    /// <summary>Keeps the portal login signed in between prepares.</summary>
    public PortalSessions PortalSessions { get; }

    /// <summary>Pulls notices from the GST portal.</summary>
    public NoticeFetcher Portal { get; }
    public ReturnsStore Returns { get; }
    public RiskRadar Risks { get; }
    public ReturnsSync ReturnsSync { get; }
    public PurchaseRecon Recon { get; }
    public PracticeSettingsStore OfficeSettings { get; }
    public PracticeUsers Users { get; }
    public PracticeUser CurrentUser { get; }
    public bool IsPartner => CurrentUser.IsPartner;
    public ClientRequests Requests { get; }
    public ReminderJob Reminders { get; }

    /// <summary>Polls the mailbox for client replies.</summary>
    public MailboxJob Mailbox { get; }

    /// <summary>Sends the scheduled digest.</summary>
    public DigestJob Digest { get; }
    public HousekeepingJob Housekeeping { get; }
    public ReplyDrafts Drafts { get; }
    public IDraftService DraftService { get; }

    /// <summary>Name shown in the workbench and the audit log.</summary>
    public string Actor => CurrentUser.Name.Length > 0 ? CurrentUser.Name : Identity.UserName;

    /// <summary>
    /// Jobs are stopped before the portal sessions are released, so no scheduled job uses a
    /// disposed session. Only these two are disposed here.
    /// </summary>
    public void Dispose()
    {
        Jobs.Dispose();
        PortalSessions.Dispose();
    }
}
