// Shim: System.Security.Cryptography.AesGcm, which net48 lacks, done through BouncyCastle's GCM.
// Only the members the code calls.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    private readonly byte[] _key = (byte[])key.Clone();

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
    {
        var output = Run(true, nonce, plaintext);
        Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
        Buffer.BlockCopy(output, plaintext.Length, tag, 0, tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
    {
        try
        {
            var output = Run(false, nonce, [.. ciphertext, .. tag]);
            Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
        }
        catch (InvalidCipherTextException ex) { throw new CryptographicException("The tag does not match.", ex); }
    }

    // GCM writes the tag after the ciphertext when sealing and reads it from there when opening.
    private byte[] Run(bool seal, byte[] nonce, byte[] input)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(seal, new AeadParameters(new KeyParameter(_key), tagSizeInBytes * 8, nonce));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
