/*
 * Tests the risk list and the year summary against every month file saved by StoreSyncedMonths,
 * using the client, year and date imported from ReconTests. Recompute derives risks from the
 * stored returns. Decide records accept, dismiss and reopen decisions, which List reads back. A
 * later Recompute resolves risks that no longer hold unless they were decided, and reopens one
 * when its cause comes back.
 */
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core;
using Evraria.GstGuard.Core.Returns;
using Serilog.Core;
using static Evraria.GstGuard.Tests.Returns.ReconTests;

namespace Evraria.GstGuard.Tests.Returns;

public sealed class RiskRadarTests
{
    /// <summary>
    /// The practice is returned undisposed, so each caller owns it and disposes it with using.
    /// </summary>
    private static Practice Synced()
    {
        var p = new Practice(AppSettings.Load(Support.TempDir()), Logger.None);
        StoreSyncedMonths(p.Returns);
        return p;
    }

    [Fact]
    public void Risks_from_synced_returns_accepted_dismissed_with_a_reason_and_reopened()
    {
        using var p = Synced();
        var risks = p.Risks;
        var found = risks.Recompute(Client, Fy, Today);
        // April's GSTR-3B claims 5,000 of ITC against 1,800 in GSTR-2B; May's GSTR-3B is not filed.
        var itc = found.Single(r => r.Kind == "itc_excess");
        // The amount is the gap between the claims: 5,000 − 1,800 = 3,200.
        Assert.Equal((3200m, "low", "042026"), (itc.Amount, itc.Severity, itc.Months.Single().Period));
        var late = found.Single(r => r.Kind == "not_filed");
        // Due is nullable, so it is unwrapped with Value.
        Assert.Equal(("deadline", "GSTR-3B", new DateOnly(2026, 6, 20)), (late.Severity, late.Months.Single().Return, late.Months.Single().Due!.Value));

        // Decide returns null on success and a message when it refuses. Accept needs no note.
        Assert.Null(risks.Decide(Client, itc.Id, "accept", null, "asha"));
        // A whitespace-only reason counts as none.
        Assert.Equal("A dismissal needs a reason; it is kept in the record.", risks.Decide(Client, late.Id, "dismiss", " ", "asha"));
        Assert.Null(risks.Decide(Client, late.Id, "dismiss", "Filed late on 2 July", "asha"));
        // Reopening keeps the earlier dismissal note but records the new decider, as the assertion
        // below shows.
        Assert.Null(risks.Decide(Client, late.Id, "reopen", "", "ravi"));
        var list = risks.List(Client);
        Assert.Equal("accepted", list.Single(r => r.Id == itc.Id).Status);
        var reopened = list.Single(r => r.Id == late.Id);
        Assert.Equal(("open", "Filed late on 2 July", "ravi"), (reopened.Status, reopened.Note, reopened.DecidedBy));
    }

    [Fact]
    public void A_risk_that_no_longer_holds_is_resolved_unless_decided_and_reopens_when_it_returns()
    {
        using var p = Synced();
        var (returns, risks) = (p.Returns, p.Risks);
        var first = risks.Recompute(Client, Fy, Today);
        risks.Decide(Client, first.Single(r => r.Kind == "itc_excess").Id, "accept", null, "asha");
        // A JSON round trip deep-copies May's status, so the filed version saved below leaves this
        // copy intact for restoring.
        var may = JsonNode.Parse(returns.Load(Client, Fy)["052026"]["rolestatus"].ToJsonString())!;

        // May's GSTR-3B filed, April's 3B now matching 2B: neither risk holds any more.
        returns.Save(Client, Fy, "052026", "rolestatus", JsonNode.Parse(may.ToJsonString().Replace("\"NF\"", "\"FIL\""))!);
        // 900 + 900 = 1,800, equal to April's 2B ITC, so the excess no longer holds.
        returns.Save(Client, Fy, "042026", "gstr3b", JsonNode.Parse("""{"data":{"itc_elg":{"itc_avl":[{"camt":900,"samt":900}]}}}""")!);
        var after = risks.Recompute(Client, Fy, Today);
        Assert.Equal("accepted", after.Single(r => r.Kind == "itc_excess").Status);
        Assert.Equal("resolved", after.Single(r => r.Kind == "not_filed").Status);

        // Saving the untouched copy brings back the unfiled state, which reopens the resolved
        // risk.
        returns.Save(Client, Fy, "052026", "rolestatus", may);
        Assert.Equal("open", risks.Recompute(Client, Fy, Today).Single(r => r.Kind == "not_filed").Status);
        // An id not on the list gets a message rather than an exception.
        Assert.Equal("That risk is no longer on the list.", risks.Decide(Client, "2025-26-itc_excess", "accept", null, "asha"));
        Assert.Equal("Unknown action.", risks.Decide(Client, first[0].Id, "close", null, "asha"));
    }

    [Fact]
    public void A_clients_year_built_from_synced_returns()
    {
        using var p = Synced();
        var year = YearSummary.Build(p.Returns, Client, Fy, Today);

        Assert.Equal(("M", 3, 3), (year.Filer, year.Docs2B, year.Suppliers2B));
        var april = year.Months[0];
        // Both liabilities come to 18,000 on 100,000 of outward taxable value. Liability1 is
        // nullable and is unwrapped with Value.
        Assert.Equal((5000m, 1800m, 100000m, 18000m, 18000m), (april.Itc3B, april.Itc2B, april.OutwardTaxable, april.Liability, april.Liability1!.Value));
        Assert.Equal(new DateOnly(2026, 5, 10), april.Gstr1FiledOn);
        Assert.False(year.Months[1].Gstr3bFiled);
        // Insights follow month order and format amounts with Indian digit grouping.
        Assert.Equal(
            ["Apr: 3B claims ₹3,200 more ITC than 2B", "May: GSTR-3B not filed (due 20 Jun)"],
            year.Insights.Select(i => i.Text));
    }
}
