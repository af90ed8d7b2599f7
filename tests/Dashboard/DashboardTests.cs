using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Clients;
using Evraria.GstGuard.Core.Notices;
using Serilog.Core;
using static Evraria.GstGuard.Tests.Returns.ReconTests;

namespace Evraria.GstGuard.Tests.Dashboard;

public sealed class DashboardTests
{
    [Fact]
    public void Counts_and_lanes_for_a_folder_with_risks_notices_due_soon_drafts_and_requests()
    {
        using var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        var (clients, notices, risks) = (p.Clients, p.Notices, p.Risks);
        clients.Add(new ClientProfile { Gstin = Client, LegalName = "Rao Traders" }, "asha");
        StoreSyncedMonths(p.Returns);
        risks.Recompute(Client, Fy, Today);
        Notice Add(string form, string status, int dueInDays, string owner, decimal tax = 0) => notices.Create(new Notice
        {
            Gstin = Client, FormType = form, Status = status, Owner = owner, AmountTax = tax,
            IssueDate = Today.AddDays(-20), DueDate = Today.AddDays(dueInDays),
        }, "asha").Notice!;
        var preparing = Add("ASMT-10", "preparing", 3, "asha", 165500);
        var awaiting = Add("DRC-01", "awaiting_docs", 20, "ravi");
        Add("REG-17", "parsed", 6, "");
        Add("DRC-01A", "closed", -10, "asha", 9000);
        var draft = new DashItem("Draft ASMT-11 reply · Rao Traders", "2 issue(s) · version 1", "lo", "b", "Draft", "Review", $"draft:{Client}/{preparing.Id}");

        var d = DashboardData.Build(notices.ListAll(), clients.All, risks.List(Client).Where(r => r.Status == "open").ToList(),
            n => n.Id == awaiting.Id ? new RequestCounts(4, 1, 3) : null, [draft], (1, 1), 0, Today);

        Assert.Equal(new DashKpis(Risks: 2, RiskAmount: 3200, NeedingAction: 2, DueSoon: 1, Suggestions: 2,
            WaitingClients: 1, WaitingDocs: 1, Demand: 165500, OpenCount: 3, PortalStale: 0), d.Kpis);
        Assert.Equal(["Returns not filed · FY 2026-27", "ITC claimed in GSTR-3B is more than GSTR-2B by ₹3,200 · FY 2026-27"], d.Risks.Select(i => i.Meta));
        Assert.Equal(["Finish reply", "Docs pending"], d.FollowUps.Select(i => i.Label));
        Assert.Equal("Reply due 04 Jan 2027 (20 days) · client has sent 3 of 4 documents", d.FollowUps[1].Meta);
        Assert.Equal(["Confirm the notice · Rao Traders", draft.Title], d.Suggestions.Select(i => i.Title));
    }

    [Fact]
    public void Classify_keeps_orders_through_the_appeal_window_and_reminds_filed_replies_after_fifteen_days()
    {
        var today = new DateOnly(2026, 12, 15);
        string? Label(Notice n) => DashboardData.Classify(n, null, today)?.Title;

        Assert.Equal("Order issued", Label(new Notice { Status = "order_issued", OutcomeOn = today.AddDays(-90) }));
        Assert.Null(Label(new Notice { Status = "order_issued", OutcomeOn = today.AddDays(-91) }));
        Assert.Equal("Await closure", Label(new Notice { Status = "filed", ReplyFiledOn = today.AddDays(-15), ReplyArn = "AA1" }));
        Assert.Null(Label(new Notice { Status = "filed", ReplyFiledOn = today.AddDays(-14) }));
        Assert.Equal("No due date", Label(new Notice { Status = "preparing" }));
        Assert.Equal("Overdue", Label(new Notice { Status = "preparing", DueDate = today.AddDays(-1) }));
        var unassigned = DashboardData.Classify(new Notice { Status = "preparing", DueDate = today.AddDays(7) }, null, today)!.Value;
        Assert.Equal(("hi", "Not started"), (unassigned.Sev, unassigned.Title));
        Assert.Equal("Request documents", Label(new Notice { Status = "awaiting_docs", DueDate = today.AddDays(30), Owner = "ravi" }));
    }
}
