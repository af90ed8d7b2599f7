/*
 * Works on return periods held as "MMYYYY" strings and on April-to-March financial years. It
 * slices and builds periods, lists and orders a year's months, labels them and computes the
 * GSTR-3B due date. A malformed period string makes int.Parse throw.
 */
using System.Globalization;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// A return period is two digits of month and four of year, "042026" for April 2026.
/// A financial year runs April to March and is written "2026-27".
/// </summary>
public static class Periods
{
    private static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    public static int Month(string p) =>
        int.Parse(p[..2], CultureInfo.InvariantCulture);

    public static int Year(string p) =>
        int.Parse(p[2..], CultureInfo.InvariantCulture);

    public static string Of(int month, int year) =>
        $"{month:00}{year}";

    public static string Of(DateOnly d) => Of(d.Month, d.Year);

    public static string FyOf(DateOnly d)
    {
        // January to March belong to the year that started the April before, so 15 Feb 2027 gives
        // start 2026 and "2026-27".
        var start = d.Month >= 4 ? d.Year : d.Year - 1;
        return $"{start}-{(start + 1) % 100:00}";
    }

    public static string FyOf(string period) =>
        FyOf(new DateOnly(Year(period), Month(period), 1));

    public static int FyStart(string fy) =>
        int.Parse(fy[..4], CultureInfo.InvariantCulture);

    public static IReadOnlyList<string> FyMonths(string fy)
    {
        var start = FyStart(fy);
        // i = 0 gives month 4 and i = 9 gives month 1, so "2026-27" lists 042026 through 122026,
        // then 012027 through 032027.
        return Enumerable.Range(0, 12)
            .Select(i => { var m = (3 + i) % 12 + 1; return Of(m, m >= 4 ? start : start + 1); })
            .ToList();
    }

    public static IReadOnlyList<string> PastMonths(string fy, DateOnly today)
    {
        var cur = SortKey(Of(today));
        // Keeps strictly earlier months only, so the month containing today is left out.
        return FyMonths(fy).Where(p => string.CompareOrdinal(SortKey(p), cur) < 0).ToList();
    }

    /// <summary>
    /// "042026" becomes "202604", so ordinal comparison follows calendar order.
    /// </summary>
    public static string SortKey(string p) => p[2..] + p[..2];

    public static bool IsQuarterEnd(string p) =>
        Month(p) is 3 or 6 or 9 or 12;

    public static string Label(string p) => Months[Month(p) - 1] + " " + p[2..];

    /// <summary>The quarter ending in the period's month: "032026" gives "Jan–Mar 2026".</summary>
    public static string QuarterLabel(string p) =>
        $"{Months[(Month(p) - 3 + 12) % 12]}–{Months[Month(p) - 1]} {p[2..]}";

    public static string CurrentFy(DateOnly today)   => FyOf(today);
    public static string PreviousFy(DateOnly today)  => FyOf(today.AddYears(-1));

    /// <summary>GSTR-3B is due on the 20th of the month after the period's own.</summary>
    public static DateOnly Gstr3bDue(string p)
    {
        var m = Month(p); var y = Year(p);
        return m == 12 ? new DateOnly(y + 1, 1, 20) : new DateOnly(y, m + 1, 20);
    }

    public static DateOnly? Dmy(string? s)
    {
        if (s == null || s.Length < 10) return null;
        // Takes the first ten characters and turns dashes into slashes, so "14-04-2026" and
        // "14/04/2026 10:30" both parse. A shorter string such as "4/4/2026" gives null.
        return DateOnly.TryParseExact(s[..10].Replace('-', '/'), "dd/MM/yyyy",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
    }
}
