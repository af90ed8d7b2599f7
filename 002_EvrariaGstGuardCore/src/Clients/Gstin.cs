namespace Evraria.GstGuard.Core.Clients;

/// <summary>
/// The GST registration number: two-digit state code, the holder's PAN, the entity number, a "Z",
/// and a check character computed over the first fourteen.
/// </summary>
public static class Gstin
{
    private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    private static readonly Dictionary<string, string> States = new()
    {
        ["01"] = "Jammu and Kashmir", ["02"] = "Himachal Pradesh", ["03"] = "Punjab", ["04"] = "Chandigarh",
        ["05"] = "Uttarakhand", ["06"] = "Haryana", ["07"] = "Delhi", ["08"] = "Rajasthan",
        ["09"] = "Uttar Pradesh", ["10"] = "Bihar", ["11"] = "Sikkim", ["12"] = "Arunachal Pradesh",
        ["13"] = "Nagaland", ["14"] = "Manipur", ["15"] = "Mizoram", ["16"] = "Tripura",
        ["17"] = "Meghalaya", ["18"] = "Assam", ["19"] = "West Bengal", ["20"] = "Jharkhand",
        ["21"] = "Odisha", ["22"] = "Chhattisgarh", ["23"] = "Madhya Pradesh", ["24"] = "Gujarat",
        ["26"] = "Dadra and Nagar Haveli and Daman and Diu", ["27"] = "Maharashtra", ["29"] = "Karnataka",
        ["30"] = "Goa", ["31"] = "Lakshadweep", ["32"] = "Kerala", ["33"] = "Tamil Nadu",
        ["34"] = "Puducherry", ["35"] = "Andaman and Nicobar Islands", ["36"] = "Telangana",
        ["37"] = "Andhra Pradesh", ["38"] = "Ladakh", ["97"] = "Other Territory", ["99"] = "Centre Jurisdiction",
    };

    /// <summary>Upper case with the spaces taken out; null for a blank value.</summary>
    public static string? Normalize(string? gstin)
    {
        var g = new string((gstin ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        return g.Length == 0 ? null : g;
    }

    public static bool IsValid(string gstin) => Check(gstin) is null;

    /// <summary>Why the GSTIN is wrong, in words for the user, or null when it is right.</summary>
    public static string? Check(string gstin)
    {
        var g = Normalize(gstin) ?? "";
        if (g.Length != 15) return "A GSTIN has 15 characters.";
        if (g.Any(ch => Chars.IndexOf(ch) < 0)) return "A GSTIN has only letters and digits.";
        if (!States.ContainsKey(g[..2])) return $"{g[..2]} is not a state code.";
        var pan = g.Substring(2, 10);
        if (!pan.Take(5).All(char.IsLetter) || !pan.Skip(5).Take(4).All(char.IsDigit) || !char.IsLetter(pan[9]))
            return "Characters 3 to 12 are not a PAN.";
        if (g[12] == '0') return "The entity number (character 13) cannot be 0.";
        if (g[13] != 'Z') return "Character 14 of a GSTIN is Z.";
        if (g[14] != CheckChar(g)) return "The check character (the last one) does not match: a character is mistyped.";
        return null;
    }

    /// <summary>The state the GSTIN was issued in, from its first two digits.</summary>
    public static string StateName(string gstin)
        => States.TryGetValue((Normalize(gstin) ?? "").PadRight(2)[..2], out var name) ? name : "";

    /// <summary>The PAN held in characters 3 to 12.</summary>
    public static string Pan(string gstin) => (Normalize(gstin) ?? "").PadRight(12).Substring(2, 10).Trim();

    // Base 36: every second character's value is doubled, each product split into quotient and
    // remainder by 36 and summed, and the check character brings the sum to a multiple of 36.
    private static char CheckChar(string g)
    {
        var sum = 0;
        for (var i = 0; i < 14; i++)
        {
            var p = Chars.IndexOf(g[i]) * (i % 2 == 0 ? 1 : 2);
            sum += p / 36 + p % 36;
        }
        return Chars[(36 - sum % 36) % 36];
    }
}
