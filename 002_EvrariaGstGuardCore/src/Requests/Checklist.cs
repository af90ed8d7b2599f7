/*
 * Builds a suggested document checklist for a notice reply. It starts from a fixed base list for
 * the form type and then appends extra items for every keyword pattern that matches the notice's
 * issues or, failing those, the extra text. Items found through an issue are tagged with that
 * issue's 1-based position, while items found only through the extra text get no position.
 * Repeated labels are then dropped, keeping the first occurrence, so base items come before
 * keyword extras and earlier patterns come before later ones.
 */
using System.Text.RegularExpressions;

namespace Evraria.GstGuard.Core.Requests;

public static class Checklist
{
    /// <summary>Base documents per notice type, before keyword extras: the
    /// things nearly every case for this form requires.</summary>
    private static readonly Dictionary<string, (string Label, string Why)[]> Base = new()
    {
        ["ASMT-10"] = new[] { ("Your explanation of each discrepancy in the notice", "Starting point for the ASMT-11 reply") },
        ["DRC-01A"] = new[] { ("Your view on each amount in the intimation", "Decides whether to pay via DRC-03 or contest in Part B") },
        ["DRC-01"] = new[] { ("Copy of the earlier reply and documents filed (if any)", "The show cause reply must be consistent with earlier submissions"), ("Authorisation letter for personal hearing", "Needed if a hearing is requested in DRC-06") },
        ["REG-17"] = new[] { ("Proof that business is running at the registered place (rent agreement / electricity bill / photos)", "Main ground to drop cancellation"), ("Pending returns or reasons for non-filing", "Non-filing is the usual cause of REG-17") },
        ["REG-03"] = new[] { ("Documents asked for in the notice (address proof, identity proof)", "Clarification must be filed in REG-04") },
        ["ADT-01"] = new[] { ("Books of account and ledgers for the audit period", "Requested by the audit team"), ("Annual return GSTR-9 / 9C and financial statements", "Audit compares returns with financials") },
        ["ADT-02"] = new[] { ("Your explanation for each audit observation", "Basis of submissions against the findings") },
        ["RFD-08"] = new[] { ("Invoices and shipping bills / BRC-FIRC for the refund period", "Supports eligibility of the refund claim"), ("Statement of the refund calculation", "Refund amount must tie to the statement") },
        ["DRC-07"] = new[] { ("Copy of the order as received and date of communication", "Appeal window counts from communication") },
        ["GSTR-3A"] = new[] { ("Sales and purchase details for the period of the pending return", "Needed to file the return and avoid a best judgement assessment"), ("Funds for tax, interest and late fee (or confirm the return was already filed)", "The return cannot be filed until tax is paid") },
        ["OTHER"] = new[] { ("Documents asked for in the notice", "As listed in the notice") },
    };

    /// <summary>Extras keyed off what the issues mention.</summary>
    private static readonly (Regex Re, (string Label, string Why)[] Extra)[] Keyword = new[]
    {
        (new Regex(@"itc|input tax|2a|2b|16\(2\)|credit", RegexOptions.IgnoreCase),
        new[] { ("Purchase invoices for the period in question", "Proves the input tax credit claimed"), ("Bank statements showing payment to suppliers", "Payment within 180 days is a condition for ITC"), ("Supplier confirmations / ledger reconciliation", "Shows supplier has reported and paid the tax") }),
        (new Regex(@"gstr-?1|outward|sales|turnover|liabilit", RegexOptions.IgnoreCase),
        new[] { ("Sales register for the period", "Reconciles GSTR-1 with GSTR-3B"), ("Credit notes and amendments issued", "Explains differences between returns") }),
        (new Regex(@"e-?way|eway", RegexOptions.IgnoreCase),
        new[] { ("E-way bills with the related invoices", "Matches e-way bill values with GSTR-1") }),
        (new Regex(@"rcm|reverse charge", RegexOptions.IgnoreCase),
        new[] { ("Details of reverse-charge purchases and tax paid in cash", "RCM must be paid in cash in GSTR-3B") }),
        (new Regex(@"cancel+ed|non-?existent|fake|bogus", RegexOptions.IgnoreCase),
        new[] { ("Proof of goods received (GRN, transport documents, stock register)", "Shows the purchase was genuine") }),
        (new Regex(@"export|refund|lut|zero.?rated", RegexOptions.IgnoreCase),
        new[] { ("Shipping bills and BRC/FIRC", "Evidence of export") }),
        (new Regex(@"interest|late|delay", RegexOptions.IgnoreCase),
        new[] { ("Challans (DRC-03 / PMT-06) for tax and interest already paid", "Reduces or settles the demand") }),
    };

    /// <summary>
    /// The form type is looked up with the dictionary's default ordinal, case-sensitive comparer,
    /// so "asmt-10" or an unknown code gets only the OTHER base list.
    /// </summary>
    public static List<ChecklistItem> Suggest(string formType, IReadOnlyList<string> issueTexts, string extraText = "")
    {
        var list = Base.TryGetValue(formType, out var b) ? b : Base["OTHER"];
        // Builds a new list each call, so adding keyword extras never changes the shared static
        // tables.
        var items = list.Select(x => new ChecklistItem(x.Label, x.Why)).ToList();
        // Patterns are tried in their declared order, and one piece of text can match several of
        // them; for example, "ITC reversal with interest" adds both the credit items and the
        // challan item.
        foreach (var (re, extras) in Keyword)
        {
            // Maps each issue to its index, or to -1 when the pattern does not match, and keeps
            // the first index that is not negative; with issues ["late fee", "ITC mismatch"], the
            // interest pattern gives 0 and the credit pattern gives 1.
            int idx = issueTexts.Select((t, i) => re.IsMatch(t) ? i : -1).FirstOrDefault(i => i >= 0, -1);
            // Only the first matching issue is recorded, stored as idx + 1 (the second issue
            // becomes 2). The extra text is checked only when no issue matches, and an empty extra
            // text skips the regex.
            if (idx >= 0)
                items.AddRange(extras.Select(x => new ChecklistItem(x.Label, x.Why, idx + 1)));
            else if (extraText.Length > 0 && re.IsMatch(extraText))
                items.AddRange(extras.Select(x => new ChecklistItem(x.Label, x.Why)));
        }
        var seen = new HashSet<string>();
        // HashSet.Add returns false for a label it has already seen, so Where keeps the first item
        // with each exact label; labels differing only in case or wording both stay.
        return items.Where(i => seen.Add(i.Label)).ToList();
    }
}
