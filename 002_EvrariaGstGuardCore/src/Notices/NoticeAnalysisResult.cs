using Evraria.GstGuard.Core.Returns;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// One thing the registered return can't answer the notice for. Two kinds, kept apart:
/// <para><em>Definite</em> — the same revenue booked under two departments for one month
/// (<see cref="Type"/> = "duplicate"): <see cref="Finding"/> says so and quotes the lines.</para>
/// <para><em>Tax-position</em> — who owes GST on the revenue, or which conditions the exemption needed,
/// where ITC can flip from claimable to disallowed on a technicality GSTR-1 cannot see.
/// These are deliberately NOT computed: getting one wrong is worse than not knowing.</para>
/// </summary>
public sealed class IssueFinding
{
    /// <summary>
    /// Scalar fields are init-only; Months has no setter, so a finding's months are added to the
    /// list it already has.
    /// </summary>
    public int Seq { get; init; }

    /// <summary>"duplicate", "revenue-mismatch" or "other".</summary>
    public string Type { get; init; } = "other";

    /// <summary>(period, label, amount) for the month.</summary>
    public List<(string Period, string Label, decimal Amount)> Months { get; } = new();

    public decimal Dept { get; init; }

    /// <summary>What the portal's GSTR-1 sums to for these months — shown so the mismatch is checkable.</summary>
    public decimal? ReturnsGap { get; set; }

    /// <summary>Interest on those months. Every misreported month is charged from its own due date.</summary>
    public decimal Interest { get; set; }

    /// <summary>
    /// Plain text for a person to read; for a duplicate it quotes the lines booked twice.
    /// </summary>
    public string Finding { get; set; } = "";
    /// <summary>
    /// Nullable so tax-position findings, which are deliberately not computed, can carry no
    /// suggestion at all.
    /// </summary>
    public string? SuggestedPosition { get; set; }

    /// <summary>The tax amount with the duplicate cancelled — what the file becomes if the notice is
    /// right.</summary>
    public decimal SuggestedPayable { get; set; }
}

/// <summary>
/// What the registered return says about one engagement's notices.
/// </summary>
public sealed record NoticeAnalysisResult(
    string Fy,
    bool Synced,
    DateTime? SyncedAtUtc,
    int MonthsWithData,
    IReadOnlyList<IssueFinding> Issues,
    (int ProvedPct, int OpenPct)? Strength,
    ReconResult? Recon);
