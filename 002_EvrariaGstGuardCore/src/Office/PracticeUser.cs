using System.Text.Json.Serialization;

namespace Evraria.GstGuard.Core.Office;

/// <summary>
/// A user of the practice: a Windows account with a name, an e-mail address, a role
/// and who added it.
/// </summary>
public sealed class PracticeUser
{
    public string WindowsAccount { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>The user's role: "staff" by default, "partner" for a partner.</summary>
    public string Role { get; set; } = "staff";

    public bool Active { get; set; } = true;
    public DateTime AddedAtUtc { get; set; }
    public string AddedBy { get; set; } = "";

    /// <summary>
    /// The match is exact and case-sensitive, so a Role of "Partner" is not a partner. This
    /// property is derived and never written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsPartner => Role == "partner";
}
