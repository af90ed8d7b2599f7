using System.Security.Cryptography;
using Evraria.GstGuard.Core.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace Evraria.GstGuard.Tests.Licensing;

public sealed class LicenceTests
{
    private static readonly DateOnly Today = new(2026, 12, 15);

    // One key made here (slow on Mono), shared by the licences these tests sign.
    private static readonly RSACryptoServiceProvider Key = new(2048);

    // A licence signed by the key made here, with that key's SPKI to check it against.
    private static (Licence Licence, string Spki) Signed(string product = Licence.Product)
    {
        var rsa = Key;
        var p = rsa.ExportParameters(false);
        var spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false,
            new Org.BouncyCastle.Math.BigInteger(1, p.Modulus), new Org.BouncyCastle.Math.BigInteger(1, p.Exponent)));
        var licence = new Licence
        {
            ProductName = product, LicenseId = "L-1", CustomerName = "A & Co", Plan = "pro",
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
        // Program sends every status but Valid to the activation dialog, naming Ended and OtherPc.
        var (other, otherSpki) = Signed("OTHERPRODUCT");
        Assert.Equal(LicenceStatus.WrongProduct, other.Check("abc123", Today, otherSpki));
    }
}
