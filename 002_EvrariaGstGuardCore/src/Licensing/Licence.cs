using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// The licence file - what the server issued when a voucher was acquired. Every field here is
/// in the signed payload except Signature, and the signature is verified with the pinned public
/// key before any of it is believed: the file lives on an untrusted disk, so nothing in it is
/// trustworthy until the signature says the issuer's key made it.
/// </summary>
public sealed class Licence
{
    /// <summary>The product string every licence carries - never accept another product's signature.</summary>
    public const string Product = "GSTGUARD";

    /// <summary>The pinned public key (SubjectPublicKeyInfo, base64) licences are verified against.</summary>
    public const string PublicKeySpki = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzQbfi3lGQUfH/GZBdHIRI247PbVlqYvjbN/8X64G3w3rLtvMHgYxJ0nZo9YwOYmLEGc7M+wqIvF500vKzRdVNG/o4agGtWLXFAs5hXQ8AWAAfZdNcFEhyVijdW6nSqO/izMKrDTDn7yzZzB4viUWRzR7BtRts1CdagU4tqU7Fa0m1OqY9nFho+UhiA4hXoQDrQWxy8srxjyOAR7YEEnaw1Wym0JTN0Oe03vt+cMgla9bAba6majBVhjZmf9eJpwgfh8Itf13VAqQv5LPEznY+fjVeKEbavnDQFp96/YDaFoVdcrzZmUlYKw5Z9Wr6HvVHN+TSyMyCAkctemrbZpt0wIDAQAB";

    /// <summary>
    /// A field missing from the JSON keeps its empty default, and SignedPayload joins it as an
    /// empty string rather than failing on null.
    /// </summary>
    [JsonPropertyName("product")]           public string ProductName { get; set; } = "";
    [JsonPropertyName("licenseId")]         public string LicenseId { get; set; } = "";
    [JsonPropertyName("customerName")]      public string CustomerName { get; set; } = "";
    [JsonPropertyName("customerEmail")]     public string CustomerEmail { get; set; } = "";
    [JsonPropertyName("plan")]              public string Plan { get; set; } = "";
    [JsonPropertyName("machineFingerprint")] public string MachineFingerprint { get; set; } = "";
    [JsonPropertyName("issuedAt")]          public string IssuedAt { get; set; } = "";
    /// <summary>yyyy-MM-dd - the licence is void the day after this date.</summary>
    [JsonPropertyName("expiresAt")]         public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("token")]             public string Token { get; set; } = "";
    [JsonPropertyName("signature")]         public string Signature { get; set; } = "";

    /// <summary>Limits are part of the signed payload, like every field but Signature.</summary>
    [JsonPropertyName("maxClients")]        public int MaxClients { get; set; }
    [JsonPropertyName("maxSeats")]          public int MaxSeats { get; set; }
    [JsonPropertyName("monthlyOcrPages")]   public int MonthlyOcrPages { get; set; }

    /// <summary>Null on anything that isn't JSON, so the caller can treat bad files and
    /// missing files identically ("there is no licence").</summary>
    public static Licence? Parse(string json)
    {
        // Deserialize returns null for the literal "null", so that input also counts as no
        // licence.
        try { return JsonSerializer.Deserialize<Licence>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// EndsOn is a public getter, so it is written out too. Parse ignores it because it has no
    /// setter, and the constants are never written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The day the paid period runs out, parsed from ExpiresAt; null when that isn't a
    /// yyyy-MM-dd date.</summary>
    public DateOnly? EndsOn => DateOnly.TryParseExact(ExpiresAt, "yyyy-MM-dd", out var d) ? d : null;

    /// <summary>The bytes the signature covers - fixed order, pipe-separated, limits included.
    /// Returns null when a field carries a '|', rather than produce an ambiguous message.</summary>
    public string? SignedPayload()
    {
        // Field order and invariant formatting are part of every issued signature, so reordering
        // or changing them voids all existing licences. With MaxClients 50, MaxSeats 3 and
        // MonthlyOcrPages 1000, the tail reads "...|ExpiresAt|50|3|1000|Token".
        var fields = new[]
        {
            ProductName, LicenseId, CustomerName, CustomerEmail, Plan, MachineFingerprint,
            IssuedAt, ExpiresAt, MaxClients.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MaxSeats.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MonthlyOcrPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Token,
        };
        // A '|' inside a field would let two different field sets join to the same string, so such
        // a licence never verifies.
        return fields.Any(f => f.Contains('|')) ? null : string.Join('|', fields);
    }

    public bool SignatureValid(string publicKeySpki = PublicKeySpki)
    {
        var payload = SignedPayload();
        if (payload is null || string.IsNullOrEmpty(Signature))
        {
            return false;
        }
        try
        {
            using var rsa = RSA.Create();
            // Bad base64 in the key or in Signature throws FormatException, and an unusable key
            // throws CryptographicException. Both read as an invalid signature, not a crash.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(payload),
                Convert.FromBase64String(Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>What the installer and the licence page show. A licence without a readable
    /// expiry date counts as ended.</summary>
    public LicenceStatus Check(string fingerprint, DateOnly today, string publicKeySpki = PublicKeySpki)
    {
        // The signature comes first because the other fields mean nothing until the key vouches
        // for them. When several checks fail, this order decides which status is reported.
        if (!SignatureValid(publicKeySpki))
        {
            return LicenceStatus.BadSignature;          // wrong key, or the file was edited by hand
        }
        if (ProductName != Product)
        {
            return LicenceStatus.WrongProduct;
        }
        // The comparison ignores case, so an upper-case hex fingerprint still matches the
        // lower-case one Compute returns.
        if (!string.Equals(MachineFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return LicenceStatus.OtherPc;
        }
        // The expiry day itself is still Valid, and only the day after is Ended. An unreadable
        // ExpiresAt, where EndsOn is null, is also Ended.
        if (EndsOn is not { } end || end < today)
        {
            return LicenceStatus.Ended;
        }
        return LicenceStatus.Valid;
    }
}
