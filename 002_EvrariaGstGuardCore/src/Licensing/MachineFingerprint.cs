using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// Identifies the machine and Windows account a licence is for. The value ends up baked into
/// a signature on the licence server, so it must be byte-for-byte reproducible across versions -
/// a new raw string changes the hash and orphans every licence issued on every machine.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// SHA-256 of "{MachineGuid}|{UserSid}", as lowercase hex.
    /// Throws if HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid can't be read.
    /// </summary>
    public static string Compute() => Hash(ReadMachineGuid() + "|" + CurrentUserId());

    /// <summary>The seat identifier for the signed-in account - stable per user, never
    /// per machine (the raw MachineGuid must not leave the PC). Deliberately NOT the same hash
    /// as Compute().</summary>
    public static string UserCode => Hash("user|" + CurrentUserId());
    /// <summary>
    /// The label is display only and never hashed, so renaming the PC changes it without touching
    /// any fingerprint.
    /// </summary>
    public static string MachineLabel => Environment.MachineName + " (" + Environment.UserName + ")";

    private static string CurrentUserId()
    {
        try
        {
            // The SID stays the same when the account is renamed, so the fingerprint survives a
            // rename.
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrEmpty(sid))
            {
                return sid;
            }
        }
        catch
        {
            // WindowsIdentity can throw - the fallback below is still stable for any one
            // account on one machine, which is all a fingerprint needs to be.
        }
        return (Environment.UserDomainName + "\\" + Environment.UserName).ToLowerInvariant();
    }

    /// <summary>
    /// SHA-256 always gives 64 lower-case hex characters.
    /// </summary>
    internal static string Hash(string raw)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();

    private static string ReadMachineGuid()
    {
        // Try the 64-bit view, then the 32-bit one, then say clearly that the value is missing.
        // Nothing this class computes is usable without it, so there's no fallback value.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
            {
                // Trimming keeps stray whitespace in the registry value from changing the hash.
                return guid.Trim();
            }
        }
        throw new InvalidOperationException(
            @"Could not read HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.");
    }
}
