/*
 * Defines the asynchronous, cancellable contract that turns a prompt and an optional document into
 * a JSON draft.
 */
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Notices;

public interface IDraftService
{
    /// <summary>prompt + optional PDF → draft, with the model used, or an error message when nothing was drafted.</summary>
    Task<(JsonNode? Draft, string Model, string? Error)> DraftAsync(string prompt, byte[]? pdf, CancellationToken ct = default);
}
