using System.Text.Json;
using System.Text.Json.Serialization;
using Evraria.GstGuard.Core.Office;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Clients;

/// <summary>One client on the register, keyed by its GSTIN.</summary>
public sealed class ClientProfile
{
    public string Gstin { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string TradeName { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// The single-person fields of older records. The client dialog still fills them from the
    /// contacts, for code that reads them.
    /// </summary>
    public string ContactName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string DirectorName { get; set; } = "";
    public string DirectorPhone { get; set; } = "";

    public List<ClientContact> Contacts { get; set; } = [];

    /// <summary>An archived client stays on the register, out of the active lists.</summary>
    public bool Archived { get; set; }

    /// <summary>The client's own reminder schedule; null uses the office's.</summary>
    public List<EscalationStep>? Escalation { get; set; }

    /// <summary>The trade name when there is one, else the legal name.</summary>
    [JsonIgnore]
    public string DisplayName => TradeName.Length > 0 ? TradeName : LegalName;

    /// <summary>The state the GSTIN was issued in; null when the code is not a state.</summary>
    [JsonIgnore]
    public string? StateName => Clients.Gstin.StateName(Gstin) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// The contacts; for a record that has none, the ones its older single-person fields describe.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ClientContact> EffectiveContacts
    {
        get
        {
            if (Contacts.Count > 0) return Contacts;
            var list = new List<ClientContact>();
            if (ContactName.Length > 0 || Email.Length > 0 || Phone.Length > 0)
                list.Add(new(ContactName.Length > 0 ? ContactName : LegalName, "", Email, Phone, true, false));
            if (DirectorPhone.Length > 0)
                list.Add(new(DirectorName.Length > 0 ? DirectorName : LegalName, "Director", "", DirectorPhone, false, true));
            return list;
        }
    }

    /// <summary>A deep copy, to edit without touching this one.</summary>
    public ClientProfile Clone()
        => JsonSerializer.Deserialize<ClientProfile>(JsonSerializer.Serialize(this, AtomicFile.Json), AtomicFile.Json)!;
}
