using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evraria.GstGuard.Core.Office;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>Sends a reminder over email or WhatsApp with the practice's own credentials, sealed in
/// the settings file.</summary>
/// <remarks>
/// <para>Email goes over SMTP with MailKit: TLS from the start when the settings ask for it,
/// otherwise STARTTLS when the server offers it. WhatsApp uses a Meta Cloud API template message:
/// a template has to be pre-approved, but it is the only WhatsApp route that does not need the
/// recipient to reply first.</para>
///
/// <para>The SMTP password and the Cloud API token are kept sealed in the settings and are only
/// unsealed for the call that needs them.</para>
/// </remarks>
public sealed class Messenger(PracticeSettings settings, PracticeSettingsStore store) : IMessenger
{
    // One client, disposed never: a static HttpClient is shared across requests, which is what it is
    // for, and its handlers do not need per-call cleanup.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>True once email has the full SMTP details.</summary>
    public bool EmailReady => settings.Smtp.Configured;

    /// <summary>True once WhatsApp has its Cloud API settings.</summary>
    public bool WhatsAppReady => settings.WhatsApp.Configured;

    public async Task<string> SendEmailAsync(string to, string subject, string text, CancellationToken ct = default)
    {
        // The message is plain text only; there is no HTML part.
        MimeMessage msg = new()
        {
            Subject = subject,
            Body = new TextPart("plain") { Text = text },
        };
        msg.From.Add(MailboxAddress.Parse(settings.Smtp.From));
        // Several addresses may come in one string, split on comma or semicolon. Blanks are
        // dropped and entries trimmed. Each entry must parse as a mailbox, or MimeKit throws
        // before anything is sent.
        // net48's Split has no TrimEntries, so entries are trimmed here.
        foreach (string recipient in to.Split([',', ';']).Select(r => r.Trim()).Where(r => r.Length > 0))
        {
            msg.To.Add(MailboxAddress.Parse(recipient));
        }

        using SmtpClient smtp = new() { Timeout = 30000 };
        await smtp.ConnectAsync(settings.Smtp.Host, settings.Smtp.Port,
            settings.Smtp.Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, ct).ConfigureAwait(false);
        // An empty user name means the server is used without authentication.
        if (settings.Smtp.User.Length > 0)
        {
            await smtp.AuthenticateAsync(settings.Smtp.User, store.Unseal(settings.Smtp.PasswordSealed), ct).ConfigureAwait(false);
        }
        // The server's reply to the send is kept, and at most 60 characters of it go into the
        // result.
        string reply = await smtp.SendAsync(msg, ct).ConfigureAwait(false);
        await smtp.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
        return "email accepted (" + Trim(reply, 60) + ")";
    }

    public async Task<string> SendWhatsAppAsync(string to, string text, CancellationToken ct = default)
    {
        // The caller catches this throw and records it as a failure for that one contact.
        string wa = WaNumber(to) ?? throw new InvalidOperationException("No valid mobile number");

        // One template parameter carries the text. WhatsApp rejects newlines and four or more
        // consecutive spaces in a parameter, so the text is flattened.
        string body = Regex.Replace(Regex.Replace(text, @"[\r\n\t]+", " "), @" {4,}", "   ");
        // Caps the parameter at 1000 characters. Longer text is cut off, not split across
        // messages.
        if (body.Length > 1000)
        {
            body = body[..1000];
        }

        JsonObject payload = new()
        {
            ["messaging_product"] = "whatsapp",
            ["to"] = wa,
            ["type"] = "template",
            ["template"] = new JsonObject
            {
                ["name"] = settings.WhatsApp.Template,
                ["language"] = new JsonObject { ["code"] = settings.WhatsApp.Language.Length > 0 ? settings.WhatsApp.Language : "en" },
                ["components"] = new JsonArray
                {
                    new JsonObject { ["type"] = "body", ["parameters"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = body } } },
                },
            },
        };

        // GSTGUARD_WHATSAPP_URL, when set, replaces the graph address's base (a stand-in on this machine).
        using HttpRequestMessage req = new(HttpMethod.Post,
            (Environment.GetEnvironmentVariable("GSTGUARD_WHATSAPP_URL") is { Length: > 0 } graph ? graph : "https://graph.facebook.com")
            + "/v21.0/" + Uri.EscapeDataString(settings.WhatsApp.PhoneNumberId) + "/messages");
        // The token is unsealed for this one request and is not kept on the instance.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", store.Unseal(settings.WhatsApp.TokenSealed));
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        using HttpResponseMessage res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        string responseText = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? parsed = null;
        // An error body may not be JSON. A parse failure is ignored so the HTTP status still
        // decides success.
        try { parsed = JsonNode.Parse(responseText); } catch (System.Text.Json.JsonException) { }
        if (!res.IsSuccessStatusCode)
        {
            // Prefers the Graph error message and falls back to the bare status, e.g. "HTTP 401".
            string why = parsed?["error"]?["message"]?.ToString() ?? $"HTTP {(int)res.StatusCode}";
            throw new InvalidOperationException("WhatsApp: " + why);
        }
        // The first returned message id is used, or "ok" when the response has none.
        return "whatsapp accepted (" + (parsed?["messages"]?[0]?["id"]?.ToString() ?? "ok") + ")";
    }

    /// <summary>Reduces a phone number to WhatsApp's expected form. A bare 10-digit number gets 91,
    /// a leading 0 is dropped, and anything that is not a plausible international number is null.</summary>
    public static string? WaNumber(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }
        // Keeps digits only. For example "0 98765 43210" becomes "09876543210", loses the leading
        // 0, and ends as "919876543210".
        string digits = Regex.Replace(phone, @"\D", "");
        if (digits.Length == 11 && digits.StartsWith('0'))
        {
            digits = digits[1..];
        }
        if (digits.Length == 10)
        {
            digits = "91" + digits;
        }
        // Only 11 to 15 digits pass. A 9-digit number, or a 12-digit one starting with 0, gives
        // null.
        return digits.Length >= 11 && digits.Length <= 15 ? digits : null;
    }

    /// <summary>A wa.me link: opens WhatsApp with the text already in the box. This is the manual
    /// fallback and costs nothing to send, but a human still has to press send once per recipient,
    /// so it is not a reminder mechanism on its own.</summary>
    public static string? WaLink(string? phone, string text)
    {
        string? n = WaNumber(phone);
        return n is null ? null : "https://wa.me/" + n + "?text=" + Uri.EscapeDataString(text);
    }

    /// <summary>A mailto: link with subject and body; the client's own mail program is the fallback
    /// when no SMTP account is configured.</summary>
    public static string MailtoLink(string to, string subject, string text) =>
        $"mailto:{to}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(text)}";

    static string Trim(string s, int n) => s.Length > n ? s[..n] : s;
}
