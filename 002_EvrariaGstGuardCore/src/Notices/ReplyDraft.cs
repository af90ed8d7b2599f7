using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>The reply to one section of the notice.</summary>
public sealed class DraftSection
{
    /// <summary>Which issue of the notice this section answers; null for the covering reply and ad-hoc sections.</summary>
    public int? Issue { get; set; }
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The reply text of this section.</summary>
    public string Text { get; set; } = "";
    /// <summary>Ids of the annexures this section relies on.</summary>
    public List<string> Evidence { get; set; } = [];
    public string Origin { get; set; } = "engine";       // engine | team — team means edited by a person
    public DateTime? EditedAtUtc { get; set; }
    public string EditedBy { get; set; } = "";
}

/// <summary>An annexure the reply relies on.</summary>
public sealed class Evidence
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>pdf | csv | itc04 | document.</summary>
    public string Kind { get; set; } = "document";
    /// <summary>Stored files of this annexure.</summary>
    public List<string> Files { get; set; } = [];
    /// <summary>computed | provided | missing.</summary>
    public string Status { get; set; } = "";
    public string ClientNote { get; set; } = "";
    /// <summary>Issue of the notice this annexure answers.</summary>
    public int? Issue { get; set; }
    /// <summary>The figure in rupees this annexure is built to support, where it concerns one.</summary>
    public decimal? Amount { get; set; }
}

/// <summary>What the partner can see the draft has been checked on, independently of the model's output.</summary>
public sealed class DraftChecks
{
    public int AnnexuresReceived { get; set; }
    public int AnnexuresTotal { get; set; }
    public int AnnexuresPending { get; set; }

    /// <summary>Rupee figures in the replies that appear neither in the notice nor in a position.</summary>
    public List<string> UnknownFigures { get; set; } = [];
    /// <summary>Annexure ids a reply points at that do not exist.</summary>
    public List<string> UnknownEvidence { get; set; } = [];
    /// <summary>Issues whose reply does not point at any annexure.</summary>
    public List<int> UncitedIssues { get; set; } = [];
    /// <summary>Issues without a reply.</summary>
    public List<int> MissingIssues { get; set; } = [];

    public bool FiguresOk => UnknownFigures.Count == 0;
    public bool EvidenceOk => UnknownEvidence.Count == 0 && UncitedIssues.Count == 0;
    public bool CoverageOk => MissingIssues.Count == 0;

    /// <summary>What has to be put right before this draft can be sent to the client.</summary>
    public List<string> Problems()
    {
        var p = new List<string>();
        if (!FiguresOk) p.Add("figures not found in the notice or your positions: " + string.Join(", ", UnknownFigures));
        if (!CoverageOk) p.Add("issues without a reply: " + string.Join(", ", MissingIssues));
        if (UnknownEvidence.Count > 0) p.Add("evidence IDs that do not exist: " + string.Join(", ", UnknownEvidence));
        return p;
    }
}

/// <summary>A covering reply plus one reply per issue of the notice.</summary>
public sealed class ReplyDraft
{
    public string Id { get; set; } = "";
    public int Version { get; set; }
    /// <summary>generating → draft → in_review → approved | changes_requested | failed.</summary>
    public string Status { get; set; } = "generating";
    public string ReplyForm { get; set; } = "Reply";

    public List<DraftSection> Sections { get; set; } = [];
    public List<Evidence> Evidence { get; set; } = [];
    /// <summary>Issues the notice raised that the client's positions do not answer.</summary>
    public List<string> OpenPoints { get; set; } = [];

    public DraftChecks Checks { get; set; } = new();
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public string Model { get; set; } = "";
    public string Error { get; set; } = "";

    public string ReviewNote { get; set; } = "";        // the change the partner asked for
    public string CreatedBy { get; set; } = "";
    public string ApprovedBy { get; set; } = "";

    /// <summary>
    /// A status not listed here is shown as it is.
    /// </summary>
    public static string StatusLabel(string s) => s switch
    {
        "generating" => "Being drafted",
        "draft" => "Draft ready",
        "in_review" => "Awaiting partner approval",
        "changes_requested" => "Changes requested",
        "approved" => "Approved",
        "failed" => "Could not be drafted",
        _ => s,
    };
}

/// <summary>Drafts replies on the OCR server: the prompt and the PDF of the notice are sent there
/// and the drafted reply comes back.</summary>
public sealed class OcrServerDrafts : IDraftService
{
    readonly string _url;
    readonly Func<string> _token;
    /// <summary>
    /// Each instance owns one client. When the 12-minute timeout runs out, it surfaces as
    /// TaskCanceledException, caught below.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(12) };

    /// <param name="ocrServerUrl">Base URL of the OCR server; /v1/draft-reply is appended.</param>
    public OcrServerDrafts(string ocrServerUrl, Func<string> token)
    {
        // Trailing slashes are trimmed, so a base ending in "/" still gives a single slash before
        // v1.
        _url = ocrServerUrl.TrimEnd('/') + "/v1/draft-reply";
        _token = token;
    }

    /// <summary>Sends the prompt and the notice PDF; returns the drafted sections as
    /// JSON, the model that produced them, and an error message if nothing could be drafted.</summary>
    public async Task<(JsonNode? Draft, string Model, string? Error)> DraftAsync(
        string prompt, byte[]? pdf, CancellationToken ct = default)
    {
        // The token is read on every call, so a licence activated after construction is picked up.
        // An empty token returns before any request is made.
        var token = _token();
        if (string.IsNullOrEmpty(token)) return (null, "", "Drafting needs an active GST Guard licence on this PC.");

        var args = new JsonObject { ["prompt"] = prompt };
        // Base64 grows the PDF by a third, so a 3 MB notice is sent as about 4 MB of text.
        if (pdf is not null) args["pdf"] = Convert.ToBase64String(pdf);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _url);
            // The token is set on the request, not on the shared client, so each call carries the
            // token read just above.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(args.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(req, ct);
            // The body is parsed before the status is checked, so a failed answer's errorMessage
            // still reaches the user. An empty or non-JSON body throws JsonException, which is
            // handled below.
            var node = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
            if (!response.IsSuccessStatusCode || node?["success"]?.GetValue<bool>() != true)
                return (null, "", node?["errorMessage"]?.ToString()
                       ?? $"The OCR server answered {(int)response.StatusCode}.");
            // Node is non-null here because success was true. The draft is null if the server left
            // it out; it is detached from the reply so that it can be stored elsewhere.
            return (node["draft"]?.DeepClone(), node["model"]?.ToString() ?? "", null);
        }
        catch (HttpRequestException)
        {
            return (null, "", "The OCR server can't be reached. Check the internet connection and try again.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, "", "The OCR server took too long. Try again in a minute.");
        }
        catch (System.Text.Json.JsonException)
        {
            return (null, "", "The OCR server sent an unexpected reply.");
        }
    }
}
