using System.Security.Cryptography;
using System.Text;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// Where the licence lives on disk. The file is DPAPI-wrapped (current user): it's signed, so a
/// crude edit is caught, but its contents should not be readable by simply opening the file.
///
/// The entropy is a fixed string baked into this build's source - DPAPI entropy is not a secret,
/// it's a salt, and it stops other code on the same Windows account from decrypting this data
/// by calling ProtectedData with default settings.
/// </summary>
public sealed class LicenceStore(string localDataDirectory)
{
    /// <summary>
    /// Changing this string makes every saved licence fail to unprotect, which Load reports as no
    /// licence.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evraria.GstGuard.Licence");

    private readonly string _path = Path.Combine(localDataDirectory, "licence.dat");

    public string FilePath => _path;

    /// <summary>Null when there is no file, or the file doesn't unprotect on this account - a
    /// corrupt or foreign licence is "no licence", not an error.</summary>
    public Licence? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            // With CurrentUser scope, a file copied from another account or PC throws
            // CryptographicException here, and Load returns null.
            var json = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
            return Licence.Parse(json);
        }
        catch (CryptographicException) { return null; }
        catch (IOException) { return null; }
    }

    public void Save(Licence licence)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(licence.ToJson()), Entropy, DataProtectionScope.CurrentUser);
        // Write-then-move, so a closed app never leaves half a file - a half-written licence
        // that fails to unprotect reads as "no licence" and strands a paid customer.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // The .tmp file sits beside the target on the same volume, so the move replaces any
        // existing licence in one step.
        File.Move(tmp, _path, overwrite: true);
    }

    public void Delete()
    {
        // File.Delete does not throw for a missing file. Any other failure is swallowed, so
        // callers can't tell whether the file is gone.
        try { File.Delete(_path); } catch { }
    }
}
