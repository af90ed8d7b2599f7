/*
 * Defines the asynchronous, cancellable contract that turns a prompt and an optional document into
 * a JSON draft.
 */
using System.Text.Json.Nodes;
using Evraria.GstGuard.Core.Ai;
using Evraria.GstGuard.Core.Storage;

namespace Evraria.GstGuard.Core.Notices;

public interface IDraftService
{
    /// <summary>prompt + optional PDF → draft, with the model used and its raw reply.</summary>
    Task<(JsonNode Draft, string Model, string Raw)> DraftAsync(string prompt, byte[]? pdf, CancellationToken ct = default);
}
