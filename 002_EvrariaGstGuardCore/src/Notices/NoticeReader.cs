using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// Sends a notice image to the relay's OCR and turns the output into a
/// <see cref="NoticeReading"/>.
///
/// The client never talks to the model. It posts the file, the same licence
/// token as activation, and the relay does the rest.
/// </summary>
public sealed class NoticeReader
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly Func<string?> _token;

    /// <param name="token">The licence token. Supplied per call rather than
    /// captured, so a re-activation does not need the reader rebuilt.</param>
    public NoticeReader(string relayUrl, Func<string?> token, HttpMessageHandler? handler = null)
    {
        // Trimming first means a relay URL given with or without a trailing slash yields a single
        // slash before the path.
        _url = relayUrl.TrimEnd('/') + "/v1/extract-notice";
        _token = token;
        // A 4-page GST notice can take better part of a minute on a good day.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // HttpClient's default timeout is 100 seconds. Running out of time surfaces as
        // TaskCanceledException, which is caught in Read.
        _http.Timeout = TimeSpan.FromMinutes(4);
    }

    /// <summary>Posts the file and returns what the model read.</summary>
    public NoticeReadResult Read(string path)
    {
        // Read on every call, so a token obtained after construction is used at once.
        var token = _token();
        if (string.IsNullOrEmpty(token))
        {
            return new(false, "Reading notices needs an active GST Guard licence on this PC.", null);
        }

        var mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => null,
        };
        if (mime is null)
        {
            return new(false, "Only PDF, JPG, PNG and WEBP notices can be read.", null);
        }

        try
        {
            using var form = new MultipartFormDataContent();
            using var file = new ByteArrayContent(File.ReadAllBytes(path));
            file.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(file, "file", Path.GetFileName(path));

            using var request = new HttpRequestMessage(HttpMethod.Post, _url) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = _http.Send(request);
            using var stream = response.Content.ReadAsStream();
            // Parsed before the status is checked, so a refusal still carries its errorMessage and
            // quota. A non-JSON body throws JsonException, and a value of the wrong JSON kind (an
            // amount sent as text, say) InvalidOperationException; both are caught below.
            var body = JsonNode.Parse(stream) as JsonObject;
            var quota = body?["quota"] as JsonObject;
            var used = quota?["used"]?.GetValue<int>();
            var limit = quota?["limit"]?.GetValue<int>();

            // Both the HTTP status and the body's success flag must agree before the data is
            // trusted as a reading.
            if (!response.IsSuccessStatusCode || body?["success"]?.GetValue<bool>() != true)
            {
                return new NoticeReadResult(
                    false,
                    body?["errorMessage"]?.GetValue<string>() ?? $"The OCR service answered {(int)response.StatusCode}.",
                    null, used, limit);
            }
            // A missing or non-object "data" reaches Parse as null and yields an empty reading,
            // not a failure.
            return new(true, null, Parse(body["data"] as JsonObject, body), used, limit);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException or JsonException
                or InvalidOperationException)
        {
            // No quota figures here, since the relay's answer was never read or could not be used.
            return new(false,
                "The notice couldn't be sent for reading. Check the internet connection, or enter the fields by hand.", null);
        }
    }

    /// <summary>
    /// Turns the model's JSON into a reading.
    /// </summary>
    internal static NoticeReading Parse(JsonObject? d, JsonObject? envelope = null)
    {
        d ??= new JsonObject();
        string S(string k) => d[k]?.GetValue<string>() ?? "";
        // Only the yyyy-MM-dd form parses. Any other wording of a date gives null, while the raw
        // text, where sent, stays in DueDateText.
        DateOnly? D(string k) => DateOnly.TryParseExact(S(k), "yyyy-MM-dd", out var v) ? v : null;

        // Non-object entries are dropped before numbering, so Seq stays 1-based and gapless. For
        // example, [obj, "x", obj] gives Seq 1 and 2.
        var issues = (d["issues"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select((i, n) => new NoticeIssue
            {
                Seq = n + 1,
                Description = i["description"]?.GetValue<string>() ?? "",
                Period = i["period"]?.GetValue<string>() ?? "",
                AmountTax = Num(i["amount_tax"]),
                AmountInterest = Num(i["amount_interest"]),
                AmountPenalty = Num(i["amount_penalty"]),
                DeptWorking = i["dept_working"]?.GetValue<string>() ?? "",
            })
            .ToList();

        var raw = S("form_raw");
        return new NoticeReading
        {
            IsGstNotice = d["is_gst_notice"]?.GetValue<bool>() ?? false,
            // Whatever else the model invents, this must be one of OUR codes.
            FormType = NoticeTypes.Find(S("form_type"))?.Code ?? "OTHER",
            FormAsPrinted = raw,
            ReferenceNo = S("reference_no"),
            Din = S("din"),
            Gstin = S("gstin"),
            TaxpayerName = S("taxpayer_name"),
            IssueDate = D("issue_date"),
            DueDate = D("due_date"),
            DueDateText = S("due_date_text"),
            Section = S("section"),
            TaxPeriod = S("tax_period"),
            FinancialYear = S("financial_year"),
            Officer = S("officer"),
            Summary = S("summary"),
            AmountTax = Num(d["amount_tax"]),
            AmountInterest = Num(d["amount_interest"]),
            AmountPenalty = Num(d["amount_penalty"]),
            Issues = issues,
            DocumentsRequested = (d["documents_requested"] as JsonArray ?? [])
                .Select(x => x?.GetValue<string>() ?? "")
                .Where(x => x.Length > 0)
                .ToList(),
            Uncertain = (d["low_confidence_fields"] as JsonArray ?? [])
                .Select(x => x?.GetValue<string>() ?? "").ToHashSet(),
            Pages = envelope?["pages"]?.GetValue<int>() ?? 0,
            Model = envelope?["model"]?.GetValue<string>() ?? "",
        };

        // A missing key and a JSON null both give 0.
        decimal Num(JsonNode? n) => n is null ? 0 : n.GetValue<decimal>();
    }
}
