using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// How a call to the licence server ended - and it matters which is which: a server that merely
/// couldn't be asked is not the same as a server that answered no.
/// </summary>
public enum CallOutcome
{
    /// <summary>The server answered and said yes.</summary>
    Ok,
    /// <summary>The server answered and said no - code and message are from it. Show them.</summary>
    Refused,
    /// <summary>No usable answer - no network, DNS, timeout, a 5xx or 429, or a body that isn't JSON.</summary>
    Unreachable,
}

/// <summary>
/// Status is 0 when no HTTP response arrived at all.
/// </summary>
public sealed record ServerAnswer(
    CallOutcome Outcome, int Status, string? ErrorCode, string? Message, JsonObject? Body)
{
    public bool Ok => Outcome == CallOutcome.Ok;
}

/// <summary>
/// Talks to the licence service. Every request carries X-App-Version.
///
/// The base URL is a constructor argument, not a constant, so callers and tests choose which
/// service to talk to.
/// </summary>
public sealed class LicensingClient
{
    private readonly HttpClient _http;
    private readonly string _base;
    private readonly string _appVersion;

    public LicensingClient(string baseUrl, HttpMessageHandler? handler = null, string? appVersion = null)
    {
        // A baseUrl with or without a trailing slash gives the same prefix, so "/acquire" always
        // becomes ".../api/v1/gstguard/acquire".
        _base = baseUrl.TrimEnd('/') + "/api/v1/gstguard";
        // A supplied handler lets tests answer requests without a network.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Hitting this timeout surfaces as TaskCanceledException, which Send turns into
        // Unreachable.
        _http.Timeout = TimeSpan.FromSeconds(15);
        // Without an explicit version, this assembly's own version (major.minor.build) is sent.
        _appVersion = appVersion ?? typeof(LicensingClient).Assembly.GetName().Version?.ToString(3) ?? "0";
    }

    /// <summary>
    /// The voucher is trimmed and upper-cased, so "ab12 " and "AB12" send the same code.
    /// </summary>
    public ServerAnswer Acquire(string voucherCode, string practiceName, string email, string fingerprint) =>
        Send(HttpMethod.Post, "/acquire", token: null, new
        {
            voucherCode = voucherCode.Trim().ToUpperInvariant(),
            customerName = practiceName.Trim(),
            customerEmail = email.Trim(),
            machineFingerprint = fingerprint,
            machineName = MachineFingerprint.MachineLabel,
            appVersion = _appVersion,
        });

    /// <summary>GET /clients - the roster of clients the licence has claimed.</summary>
    public ServerAnswer Clients(string token) =>
        Send(HttpMethod.Get, "/clients", token, null);

    /// <summary>POST /clients - claims a client (by GSTIN) against the licence.</summary>
    public ServerAnswer ClaimClient(string token, string gstin, string clientName) =>
        Send(HttpMethod.Post, "/clients", token, new { gstin, clientName });

    /// <summary>POST /seat - claim a seat for this user, or renew the claim. Every heartbeat is
    /// a POST, never a re-read.</summary>
    public ServerAnswer Seat(string token) =>
        Send(HttpMethod.Post, "/seat", token,
            new { holderId = MachineFingerprint.UserCode, holderName = Environment.UserName });

    /// <summary>POST /seat/release - who closed the app frees their slot at once.</summary>
    public ServerAnswer ReleaseSeat(string token) =>
        Send(HttpMethod.Post, "/seat/release", token, new { holderId = MachineFingerprint.UserCode });

    private ServerAnswer Send(HttpMethod method, string path, string? token, object? body)
    {
        try
        {
            using var req = new HttpRequestMessage(method, _base + path);
            req.Headers.Add("X-App-Version", _appVersion);
            if (token is not null)
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body is not null)
            {
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }

            // The call is synchronous, so it blocks the calling thread, including a SeatLease
            // timer thread, for up to the 15 s timeout.
            using var resp = _http.Send(req);
            JsonObject? json = null;
            // An empty body throws JsonException and leaves json null. A JSON array or scalar also
            // ends up null through the "as" cast.
            try
            {
                using var s = resp.Content.ReadAsStream();
                json = JsonNode.Parse(s) as JsonObject;
            }
            catch (JsonException) { /* not JSON - json stays null rather than crash */ }

            // Any 2xx is Ok even without a JSON body, and Body is then null.
            if (resp.IsSuccessStatusCode)
            {
                return new ServerAnswer(CallOutcome.Ok, (int)resp.StatusCode, null, null, json);
            }

            var code = json?["errorCode"]?.GetValue<string>();
            var message = json?["errorMessage"]?.GetValue<string>();
            // A 5xx is the service not answering - that's "unreachable", in the sense that a retry
            // may help - but a 4xx is the service refusing by name and deserves Message shown.
            return resp.StatusCode >= System.Net.HttpStatusCode.InternalServerError || json is null
                   || resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                ? new ServerAnswer(CallOutcome.Unreachable, (int)resp.StatusCode, code,
                    message ?? $"The licence server answered {(int)resp.StatusCode}.", json)
                : new ServerAnswer(CallOutcome.Refused, (int)resp.StatusCode, code, message, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new ServerAnswer(CallOutcome.Unreachable, 0, null,
                "The licence server can't be reached. Check the internet connection.", null);
        }
    }
}
