using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Portal;

/// <summary>A portal username and its password.</summary>
public sealed record PortalLogin(string Username, string Password);

/// <summary>
/// The portal login, remembered per GSTIN and protected to the Windows account.
///
/// The password is ProtectedData-wrapped with an entropy label under the current
/// user's scope, the username stays in the clear (it is not the credential), and a
/// saved login can be forgotten. What is on disk cannot be unprotected by another
/// Windows account.
/// </summary>
public sealed class PortalLogins
{
    /// <summary>Bound into the key: a secret lifted out of this product does not decrypt.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evraria.GstGuard/gst-portal/v1");

    private readonly string _path;
    private readonly object _gate = new();

    public PortalLogins(string localDataDirectory) => _path = Path.Combine(localDataDirectory, "portal-logins.json");

    /// <summary>The saved login for a GSTIN, or null when nothing is remembered.</summary>
    /// <remarks>A password that will not unprotect yields a null password, not an exception.</remarks>
    public PortalLogin? Get(string gstin)
    {
        lock (_gate)
        {
            // Lookup ignores case because Load always builds the map with OrdinalIgnoreCase,
            // whatever case the GSTIN was saved in.
            if (!Load().TryGetValue(gstin, out var row)) return null;
            string? password = null;
            // A row saved without a password has no Protected value. It comes back like one that
            // will not unprotect: username set, Password null.
            if (row.Protected is not null)
                try
                {
                    password = Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(Convert.FromBase64String(row.Protected), Entropy, DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException) { password = null; }
            return new PortalLogin(row.Username, password!);
        }
    }

    /// <summary>Saves the portal username. The password is kept only when asked for.</summary>
    public void Save(string gstin, string username, string? password, bool savePassword)
    {
        lock (_gate)
        {
            var all = Load();
            // The row is replaced whole. Saving with savePassword false, or with an empty
            // password, drops a password remembered earlier.
            all[gstin] = new Row
            {
                Username = username.Trim(),
                Protected = savePassword && !string.IsNullOrEmpty(password)
                    ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password!), Entropy, DataProtectionScope.CurrentUser))
                    : null,
            };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(all, AtomicFile.Json));
        }
    }

    /// <summary>Removes a GSTIN's saved login.</summary>
    public void Forget(string gstin)
    {
        lock (_gate)
        {
            var all = Load();
            // An unknown GSTIN writes nothing, so the file is left exactly as it was.
            if (!all.Remove(gstin)) return;
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(all, AtomicFile.Json));
        }
    }

    private Dictionary<string, Row> Load()
    {
        try
        {
            var raw = File.Exists(_path) ? File.ReadAllText(_path) : null;
            // A missing file, malformed JSON, a JSON null or a read error all load as empty. The
            // next Save then writes only the new row over whatever was there.
            if (raw is not null && JsonSerializer.Deserialize<Dictionary<string, Row>>(raw) is { } rows)
                return new Dictionary<string, Row>(rows, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        return new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Row
    {
        public string Username { get; set; } = "";
        public string? Protected { get; set; }
    }
}
