using System.Text.RegularExpressions;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// Invoice numbers as typed are spelled differently in different places. Primary
/// folds letter case, drops separators and trims leading zeros from each digit run, so
/// "INV-0042" meets "inv/42". Tail gives the last digit run alone, for when the prefixes
/// differ too. Secondary is Primary with the financial year taken out in any of its forms.
/// </summary>
public static class InvoiceKey
{
    private static readonly Regex FyLong  = new("(?:FY)?\\s*(20\\d{2})\\s*[-/]\\s*(\\d{2,4})", RegexOptions.Compiled);
    private static readonly Regex FyShort = new(@"(?<!\d)(\d{2})\s*[-/]\s*(\d{2})(?!\d)",       RegexOptions.Compiled);
    private static readonly Regex FyJoin  = new(@"(?<!\d)(\d{2})(\d{2})(?!\d)",                RegexOptions.Compiled);
    private static readonly Regex Digits  = new(@"\d+",                                        RegexOptions.Compiled);

    /// <summary>"INV-000042" becomes "INV42"; "000" becomes "0".</summary>
    public static string Primary(string? number)
    {
        var sb = new System.Text.StringBuilder();
        var up = (number ?? "").ToUpperInvariant();
        for (var i = 0; i < up.Length; i++)
        {
            var ch = up[i];
            // Every character that is not a letter or digit is dropped, so "inv/42" and "INV 42"
            // become "INV42".
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        // Each digit run is trimmed on its own. "A007B0010" becomes "A7B10".
        return Digits.Replace(sb.ToString(),
            m => m.Value.TrimStart('0') is { Length: > 0 } t ? t : "0");
    }

    /// <summary>"INV/24-25/042" becomes "INV42" and "26-27-00042" becomes "42"; a pair of
    /// numbers that are not consecutive years is left in.</summary>
    public static string Secondary(string? number)
    {
        var s = (number ?? "").ToUpperInvariant();
        // Consecutive years joined by a dash, slash or space ("2024-25", "24/25", "25 26")
        // or written together ("2425") collapse into a space.
        s = FyLong.Replace(s,  m => IsNextYear(m.Groups[1].Value, m.Groups[2].Value) ? " " : m.Value);
        // The lookarounds stop the two-digit patterns from biting into longer runs. "26-27-00042"
        // loses "26-27", but no part of "00042" is taken.
        s = FyShort.Replace(s, m => IsNextYear(m.Groups[1].Value, m.Groups[2].Value) ? " " : m.Value);
        s = FyJoin.Replace(s,  m => IsNextYear(m.Groups[1].Value, m.Groups[2].Value) ? " " : m.Value);
        // A leftover "FY" goes too.
        s = s.Replace("FY", " ");
        return Primary(s);
    }

    /// <summary>The last run of digits with its leading zeros dropped; "42" for
    /// "APR/042"; "" if there are none.</summary>
    public static string Tail(string? number)
    {
        var all = Digits.Matches(number ?? "");
        // A run of only zeros gives "" here, unlike Primary's "0".
        return all.Count == 0 ? "" : all[^1].Value.TrimStart('0');
    }

    /// <summary>
    /// Only the last two digits are compared, with wrap-around, so 99 and 00 count as consecutive.
    /// NumberStyles.None rejects signs and spaces.
    /// </summary>
    private static bool IsNextYear(string a, string b) =>
        int.TryParse(a, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
        int.TryParse(b, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var y) &&
        y % 100 == (x % 100 + 1) % 100;
}
