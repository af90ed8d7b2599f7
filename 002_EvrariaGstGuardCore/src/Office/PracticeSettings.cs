using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Office;

/// <summary>
/// One step of the response clock. Each step has a key, the day it fires relative to
/// the response deadline, a channel of contact and a tone.
/// </summary>
public sealed class EscalationStep
{
    /// <summary>The step key.</summary>
    public string Step { get; set; } = "";

    /// <summary>Days before the response deadline on which this step fires.</summary>
    public int Offset { get; set; }

    /// <summary>The channel of contact; <see cref="Tone"/> is how firm the message is.</summary>
    public string Channel { get; set; } = "";
    /// <summary>
    /// Defaults to the mildest tone. The default ladder uses 1 to 3.
    /// </summary>
    public int Tone { get; set; } = 1;

    /// <summary>The default ladder: t-12/9/7/5/3 with progressively firmer tone, ending
    /// in a partner alert.</summary>
    public static List<EscalationStep> Default() =>
    [
        new() { Step = "t12_email", Offset = 12, Channel = "email",            Tone = 1 },
        new() { Step = "t9_whatsapp", Offset = 9, Channel = "whatsapp",        Tone = 2 },
        new() { Step = "t7_director", Offset = 7, Channel = "whatsapp_director", Tone = 3 },
        new() { Step = "t5_call", Offset = 5, Channel = "call_task",           Tone = 3 },
        new() { Step = "t3_partner", Offset = 3, Channel = "partner_alert",    Tone = 3 },
    ];

    /// <summary>
    /// An unknown channel key is shown as it stands, so a custom step still gets a label.
    /// </summary>
    public static string ChannelLabel(string c) => c switch
    {
        "email" => "Email to client",
        "whatsapp" => "WhatsApp to client",
        "whatsapp_director" => "WhatsApp to director",
        "call_task" => "Call task for staff",
        "partner_alert" => "Partner alert",
        _ => c,
    };
}

/// <summary>
/// SMTP for outbound mail — host/port/TLS/auth/from, password sealed with the practice
/// key by <see cref="PracticeSettingsStore"/>.
/// </summary>
public sealed class SmtpSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool Ssl { get; set; }                 // false = STARTTLS, true = implicit TLS
    public string User { get; set; } = "";
    public string PasswordSealed { get; set; } = "";
    public string From { get; set; } = "";

    /// <summary>
    /// User and password are not required, so SMTP without authentication counts as configured.
    /// </summary>
    [JsonIgnore] public bool Configured => Host.Length > 0 && From.Length > 0;
}

/// <summary>WhatsApp Cloud API (template messages). The token is sealed like the SMTP
/// password.</summary>
public sealed class WhatsAppSettings
{
    public string PhoneNumberId { get; set; } = "";
    public string TokenSealed { get; set; } = "";
    /// <summary>A template name and its language code.</summary>
    public string Template { get; set; } = "";
    public string Language { get; set; } = "en";

    [JsonIgnore] public bool Configured => PhoneNumberId.Length > 0 && TokenSealed.Length > 0 && Template.Length > 0;
}

/// <summary>Inbound: the practice mailbox (IMAP).</summary>
public sealed class MailboxSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    public bool Ssl { get; set; } = true;
    public string User { get; set; } = "";
    public string PasswordSealed { get; set; } = "";
    public string Folder { get; set; } = "INBOX";

    /// <summary>Allow-list of sender domains.</summary>
    public string AllowedDomains { get; set; } = "";

    [JsonIgnore] public bool Configured => Host.Length > 0 && User.Length > 0 && PasswordSealed.Length > 0;
}

public sealed class PracticeSettings
{
    /// <summary>Optimistic concurrency: load version, write version+1.</summary>
    public int Version { get; set; }

    public SmtpSettings Smtp { get; set; } = new();
    public WhatsAppSettings WhatsApp { get; set; } = new();
    public MailboxSettings Mailbox { get; set; } = new();

    /// <summary>
    /// A new instance gets a fresh default ladder. When loading, an absent Escalation property
    /// keeps this default, while an explicit empty list stays empty.
    /// </summary>
    public List<EscalationStep> Escalation { get; set; } = EscalationStep.Default();

    /// <summary>One digest per day, not an alert per item.</summary>
    public bool DigestEnabled { get; set; } = true;

    public RetentionSettings Retention { get; set; } = new();

    /// <summary>The firm's name as it should read in correspondence.</summary>
    public string FirmName { get; set; } = "";
}

/// <summary>
/// Practice settings, with their secrets sealed at rest.
///
/// The SMTP/WhatsApp/mailbox secrets go to disk AES-GCM-wrapped with a shared practice
/// key kept beside the settings. Saves are optimistic and taken under a lease lock.
/// </summary>
public sealed class PracticeSettingsStore
{
    private const string LockKey = "practice-settings";

    private readonly DataPaths _paths;
    private readonly LeaseLock _locks;

    public PracticeSettingsStore(DataPaths paths, LeaseLock locks) { _paths = paths; _locks = locks; }

    private string File => Path.Combine(_paths.Common, "practice.json");
    private string KeyFile => Path.Combine(_paths.Common, "practice.key");

    public PracticeSettings Load()
    {
        try { return AtomicFile.ReadJson<PracticeSettings>(File) ?? new PracticeSettings(); }
        catch (JsonException) { return new PracticeSettings(); }
    }

    /// <summary>Optimistic save. Returns an error for the UI, null on success.</summary>
    public string? Save(PracticeSettings s, string actor)
    {
        string? error = null;
        var state = _locks.Run(LockKey, "practice settings", () =>
        {
            var current = Load();
            // The caller must pass back the Version it loaded. On a mismatch nothing is written.
            if (current.Version != s.Version)
            {
                error = "Someone else changed these settings just now. Open them again.";
                return;
            }
            // This bumps the caller's object too, so saving the same instance again passes the
            // version check.
            s.Version = current.Version + 1;
            AtomicFile.WriteJson(File, s);
        });
        // Null only when the lease was taken and the versions matched. Otherwise one of the two
        // messages is returned.
        return state.Acquired ? error : "Another PC is saving the settings. Try again in a moment.";
    }

    // ---------------------------------------------------------------- sealing

    /// <summary>The shared practice key, created on first use. AES-256.</summary>
    private byte[] Key()
    {
        var existing = AtomicFile.ReadAllText(KeyFile, 5);
        if (existing is { Length: > 0 }) return Convert.FromBase64String(existing.Trim());

        // One creator wins under the lock; everyone reads it back after.
        var fresh = RandomNumberGenerator.GetBytes(32);
        // Every caller draws a candidate, but it is written only if no key file exists under the
        // lock. Concurrent first users therefore end up with one shared key, and the losing
        // candidates are dropped.
        _locks.Run("practice-key", "practice key", () =>
        {
            if (!System.IO.File.Exists(KeyFile)) AtomicFile.WriteAllText(KeyFile, Convert.ToBase64String(fresh));
        });
        // The key is read back rather than returning fresh, because another caller may have
        // written first. None yet means another PC held the lock throughout.
        return Convert.FromBase64String(AtomicFile.ReadAllText(KeyFile, 5)?.Trim()
            ?? throw new IOException("Another PC is creating the practice key. Try again in a moment."));
    }

    /// <summary>
    /// Seals a secret to "nonce ∥ tag ∥ ciphertext", base64.
    /// </summary>
    public string Seal(string plain)
    {
        // Empty seals to empty and Unseal maps empty back to empty, so an unset secret stays
        // unset.
        if (string.IsNullOrEmpty(plain)) return "";
        // One key seals every secret, so each seal draws a new random 12-byte nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(Key(), 16);
        gcm.Encrypt(nonce, data, cipher, tag);
        // Layout: 12 bytes of nonce, 16 bytes of tag, then ciphertext the length of the UTF-8
        // plaintext. A 10-byte password gives 38 bytes, which is 52 base64 characters.
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string Unseal(string sealedText)
    {
        if (string.IsNullOrEmpty(sealedText)) return "";
        try
        {
            var blob = Convert.FromBase64String(sealedText);
            // A blob under 28 bytes throws ArgumentOutOfRangeException here. A wrong key or
            // altered bytes fail in Decrypt. Both are caught below.
            var nonce = blob[..12];
            var tag = blob[12..28];
            var cipher = blob[28..];
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(Key(), 16);
            gcm.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return "";   // unsealable is treated as unset, never as a half-open channel
        }
    }
}
