// Shim: RSA.ImportSubjectPublicKeyInfo, which net48 lacks, read through BouncyCastle.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

public static class RsaKeyImport
{
    /// <summary>Loads a DER SubjectPublicKeyInfo holding an RSA key; anything else throws CryptographicException.</summary>
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead)
    {
        try
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(source);
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = key.Modulus.ToByteArrayUnsigned(),
                Exponent = key.Exponent.ToByteArrayUnsigned(),
            });
            bytesRead = source.Length;
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("Not an RSA public key.", ex);
        }
    }
}
