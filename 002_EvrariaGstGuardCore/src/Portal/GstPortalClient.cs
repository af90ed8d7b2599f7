using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;

namespace Evraria.GstGuard.Core.Portal;

/// <summary>
/// One browser's worth of the GST portal: its own cookies, the captcha and sign-in, and the JSON, page
/// and file calls that the notice and returns readers make. An ended session throws
/// <see cref="PortalSessionExpiredException"/>; any other failure throws <see cref="PortalException"/>
/// with the HTTP status. An error object that comes with 200 is handed back as JSON for the caller to read.
/// </summary>
public sealed class GstPortalClient : IDisposable
{
    private const string JsonAccept = "application/json, text/plain, */*";

    private readonly HttpClient _http;
    private readonly ILogger _log;

    public GstPortalClient(ILogger log)
    {
        _log = log;
        // Cookies belong to this client alone, so two GSTINs' sessions never mix.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        // Counted from creation, so PortalSessions does not sweep away a client nobody has used yet.
        LastUsedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The live hosts, or, when the GSTGUARD_PORTAL_URL environment variable is set, that one address
    /// for all three.
    /// </summary>
    public PortalHosts Hosts { get; } =
        Environment.GetEnvironmentVariable("GSTGUARD_PORTAL_URL") is { Length: > 0 } url
            ? new PortalHosts(url.TrimEnd('/'), url.TrimEnd('/'), url.TrimEnd('/'))
            : PortalHosts.Live;

    /// <summary>The username of the last successful sign-in.</summary>
    public string Username { get; private set; } = "";

    /// <summary>Signed in, and the portal has not said otherwise since.</summary>
    public bool IsLoggedIn { get; private set; }

    /// <summary>When this client was created or last called the portal.</summary>
    public DateTime LastUsedUtc { get; private set; }

    /// <summary>A new captcha image for the sign-in; the answer is kept with this client's cookies.</summary>
    public async Task<byte[]> GetCaptchaAsync(CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, Hosts.Services + "/services/captcha", null,
            Hosts.Services + "/services/login", "image/png, image/*", false, ct);
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Signs in with the captcha last fetched. A refusal is a result, not an exception; a portal that
    /// cannot be reached throws <see cref="PortalException"/>.
    /// </summary>
    public async Task<PortalLoginResult> LoginAsync(string user, string password, string captcha, CancellationToken ct = default)
    {
        var j = await PostJsonAsync(Hosts.Services + "/services/authenticate",
            new { username = user, password, captcha }, Hosts.Services + "/services/login", forXhr: true, ct: ct);
        var code = j?["errorCode"]?.ToString();
        var message = j?["message"]?.ToString() ?? "";
        if (j?["status"]?.ToString() == "1")
        {
            Username = user;
            IsLoggedIn = true;
            _log.Information("portal: signed in as {User}", user);
            return new PortalLoginResult(PortalLoginStatus.Success, message);
        }
        IsLoggedIn = false;
        var status = code switch
        {
            "CAPTCHA_WRONG" => PortalLoginStatus.InvalidCaptcha,
            "CREDENTIALS_WRONG" => PortalLoginStatus.InvalidCredentials,
            _ => PortalLoginStatus.Rejected,
        };
        _log.Information("portal: sign-in as {User} refused: {Code}", user, code);
        return new PortalLoginResult(status, message.Length > 0 ? message : "The GST portal refused the sign-in.", code);
    }

    public async Task<JsonNode?> GetJsonAsync(string url, string? referer = null, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, url, null, referer, JsonAccept, false, ct);
        return await ReadJsonAsync(resp);
    }

    /// <param name="forXhr">Marks the request as the page's own script call (X-Requested-With).</param>
    public async Task<JsonNode?> PostJsonAsync(string url, object body, string? referer = null, bool forXhr = false,
        CancellationToken ct = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await SendAsync(HttpMethod.Post, url, content, referer, JsonAccept, forXhr, ct);
        return await ReadJsonAsync(resp);
    }

    /// <summary>Opens a page as a browser would before the page's own calls; the page itself is not read.</summary>
    public async Task OpenPageAsync(string url, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, url, null, null, "text/html,application/xhtml+xml,*/*;q=0.8", false, ct);
    }

    /// <summary>
    /// A download. A page or an error object in place of the file fails; with <paramref name="pdfOnly"/>,
    /// anything that is not a PDF fails. The file name is the portal's own, or null when it sends none.
    /// </summary>
    public async Task<PortalFile> GetFileAsync(string url, string? referer, bool pdfOnly = false, string? accept = null,
        CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, url, null, referer, accept ?? "application/pdf, */*", false, ct);
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        var type = resp.Content.Headers.ContentType?.MediaType ?? "";
        bool pdf = bytes.Length > 4 && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-";
        if (bytes.Length == 0 || (pdfOnly ? !pdf : type is "text/html" or "application/json"))
            throw new PortalException("the portal sent no file", (int)resp.StatusCode);
        var disposition = resp.Content.Headers.ContentDisposition;
        var name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        return new PortalFile(bytes, type, string.IsNullOrWhiteSpace(name) ? null! : name!);
    }

    public void Dispose() => _http.Dispose();

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content,
        string? referer, string accept, bool xhr, CancellationToken ct)
    {
        LastUsedUtc = DateTime.UtcNow;
        using var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.TryAddWithoutValidation("Accept", accept);
        if (referer is not null) req.Headers.Referrer = new Uri(referer);
        if (xhr) req.Headers.Add("X-Requested-With", "XMLHttpRequest");
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, ct); }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _log.Warning(ex, "portal: {Url} could not be reached", url);
            throw new PortalException("The GST portal can't be reached. Check the internet connection and try again.");
        }
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            resp.Dispose();
            IsLoggedIn = false;
            _log.Information("portal: the session of {User} has ended", Username);
            throw new PortalSessionExpiredException("The GST portal ended the session.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            int status = (int)resp.StatusCode;
            resp.Dispose();
            throw new PortalException($"The GST portal answered HTTP {status}.", status);
        }
        return resp;
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException)
        {
            throw new PortalException("The GST portal sent a page where data was expected; it may have changed.", (int)resp.StatusCode);
        }
    }
}
