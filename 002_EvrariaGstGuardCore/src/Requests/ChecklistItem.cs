namespace Evraria.GstGuard.Core.Requests;

/// <summary>
/// One row of a request checklist.
/// </summary>
/// <param name="Label">One line; it becomes a cell on a spreadsheet someone prints.</param>
/// <param name="Why">What the answer is used for, beside the row.</param>
/// <param name="Issue">Which issue the row relates to.</param>
public sealed record ChecklistItem(string Label, string Why, int? Issue = null);
