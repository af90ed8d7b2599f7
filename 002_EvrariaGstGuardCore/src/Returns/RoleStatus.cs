using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// The portal's own account of where this GSTIN stands for one period, read from the rolestatus feed: the
/// filer's preference (monthly or quarterly) and, per return type, the status the portal holds and its due date.
/// </summary>
public sealed record RoleStatus(string? Filer, IReadOnlyDictionary<string, (string Status, DateOnly? Due)> Returns)
{
    /// <summary>Read one rolestatus reply.</summary>
    public static RoleStatus Parse(JsonNode j)
    {
        // A reply without data or without a user array gives an empty map and a null preference,
        // not an error.
        var data = j?["data"];
        var returns = new Dictionary<string, (string Status, DateOnly? Due)>();
        foreach (var p in data?["user"] as JsonArray ?? [])
        {
            if (p?["returns"] is not JsonArray rr) continue;
            foreach (var r in rr)
            {
                var ty = r?["return_ty"]?.ToString();
                // Entries without a return type are skipped, since the map is keyed by it.
                if (ty is null or "") continue;
                // If several users list the same return type, the later entry replaces the earlier
                // one.
                returns[ty] = (r!["status"]?.ToString()!, Periods.Dmy(r["due_dt"]?.ToString()));
            }
        }
        return new RoleStatus(data?["userPref"]?.ToString(), returns);
    }
}
