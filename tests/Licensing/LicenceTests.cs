using System.Security.Cryptography;
using Evraria.GstGuard.Core.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace Evraria.GstGuard.Tests.Licensing;

public sealed class LicenceTests
{
    private static readonly DateOnly Today = new(2026, 12, 15);

    // A licence signed by a key made here, with that key's SPKI to check it against.
    private static (Licence Licence, string Spki) Signed()
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        var p = rsa.ExportParameters(false);
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false,
            new Org.BouncyCastle.Math.BigInteger(1, p.Modulus), new Org.BouncyCastle.Math.BigInteger(1, p.Exponent)));
        var licence = new Licence
        {
            ProductName = Licence.Product, LicenseId = "L-1", CustomerName = "A & Co", Plan = "pro",
            MachineFingerprint = "abc123", IssuedAt = "2026-01-01", ExpiresAt = "2027-01-01", MaxClients = 5, Token = "t",
        };
        licence.Signature = Convert.ToBase64String(rsa.SignData(
            System.Text.Encoding.UTF8.GetBytes(licence.SignedPayload()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return (licence, Convert.ToBase64String(spki.GetEncoded()));
    }

    [Fact]
    public void Check_refuses_another_key_and_an_edited_field()
    {
        var (licence, spki) = Signed();
        Assert.Equal(LicenceStatus.Valid, licence.Check("ABC123", Today, spki));
        // The pinned key did not sign it.
        Assert.Equal(LicenceStatus.BadSignature, licence.Check("abc123", Today));
        licence.MaxClients = 500;
        Assert.Equal(LicenceStatus.BadSignature, licence.Check("abc123", Today, spki));
    }

    [Fact]
    public void Check_names_the_machine_and_the_end_date()
    {
        var (licence, spki) = Signed();
        Assert.Equal(LicenceStatus.OtherPc, licence.Check("other", Today, spki));
        Assert.Equal(LicenceStatus.Valid, licence.Check("abc123", new DateOnly(2027, 1, 1), spki));
        Assert.Equal(LicenceStatus.Ended, licence.Check("abc123", new DateOnly(2027, 1, 2), spki));
        Assert.Null(Licence.Parse("not json"));
    }
}
