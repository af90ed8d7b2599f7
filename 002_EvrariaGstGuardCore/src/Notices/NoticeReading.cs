/*
 * Holds the fields a model extracted from one PDF notice, with string fields defaulting to empty
 * and the form type to "OTHER" when never set. NoticeReadResult wraps one read attempt: a success
 * flag, a message, the reading if any, and optional quota counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evraria.GstGuard.Core.Notices;

/// <summary>
/// Everything a model read off one PDF. The model's output is data, not trusted.
/// </summary>
public sealed class NoticeReading
{
    public bool IsGstNotice { get; init; }
    public string FormType { get; init; } = "OTHER";
    public string FormAsPrinted { get; init; } = "";
    public string ReferenceNo { get; init; } = "";
    public string Din { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string TaxpayerName { get; init; } = "";
    public DateOnly? IssueDate { get; init; }
    public string DueDateText { get; init; } = "";
    /// <summary>
    /// DueDateText keeps the printed wording beside the parsed DueDate, which stays null when
    /// unset.
    /// </summary>
    public DateOnly? DueDate { get; init; }
    public string Section { get; init; } = "";
    public string TaxPeriod { get; init; } = "";
    public string FinancialYear { get; init; } = "";
    public string Officer { get; init; } = "";
    /// <summary>
    /// Amounts default to zero, so an unset amount looks the same as a read zero.
    /// </summary>
    public decimal AmountTax { get; init; }
    public decimal AmountInterest { get; init; }
    public decimal AmountPenalty { get; init; }
    public string Summary { get; init; } = "";
    public List<NoticeIssue> Issues { get; init; } = new();
    public List<string> DocumentsRequested { get; init; } = new();
    /// <summary>Which fields could not be read off the letter, by name.</summary>
    public HashSet<string> Uncertain { get; init; } = new();
    public int Pages { get; init; }
    public string Model { get; init; } = "";
}

/// <summary>
/// Reading is nullable, and both quota values stay null unless passed.
/// </summary>
public sealed record NoticeReadResult(
    bool Ok, string Message, NoticeReading? Reading,
    int? QuotaUsed = null, int? QuotaLimit = null);
