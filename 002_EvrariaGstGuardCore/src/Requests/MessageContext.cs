using Evraria.GstGuard.Core.Office;

namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// The words a reminder is written with.
/// </summary>
public sealed record MessageContext(
    string FirmName,
    string ClientName,
    string ContactName,
    string Form,
    string Ref,
    DateOnly DueDate,
    DateOnly Today,
    int Total,
    int Pending,
    IReadOnlyList<string> PendingLabels,
    decimal Amount,
    int SentCount,
    string Mailbox,
    string Note);
