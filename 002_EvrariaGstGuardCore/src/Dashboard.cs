namespace Evraria.GstGuard.Core;

/// <summary>How many replies one request has: in total, still pending and received.</summary>
public sealed record RequestCounts(int Total, int Pending, int Received);

/// <summary>The home dashboard: three lanes of cards plus the numbers behind them.</summary>
public sealed record Dashboard(
    IReadOnlyList<DashItem> Risks,
    IReadOnlyList<DashItem> FollowUps,
    IReadOnlyList<DashItem> Suggestions,
    DashKpis Kpis);

/// <summary>
/// This is one card in any of the three lanes. ExtraTags is null when a card carries nothing beyond
/// its single Tag, so readers must allow for null.
/// </summary>
public sealed record DashItem(
    string Title,
    string Meta,
    string Severity,
    string Tag,
    string Label,
    string Action,
    string Target,
    IReadOnlyList<string>? ExtraTags = null);

/// <summary>The numbers behind the dashboard.</summary>
public sealed record DashKpis(
    int Risks,
    decimal RiskAmount,
    int NeedingAction,
    int DueSoon,
    int Suggestions,
    int WaitingClients,
    int WaitingDocs,
    decimal Demand,
    int OpenCount,
    int PortalStale);
