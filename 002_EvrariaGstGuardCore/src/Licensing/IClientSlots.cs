/*
 * Defines the contract for claiming a client slot when a client is added, under the optional
 * ceiling given by Limit.
 */
using Evraria.GstGuard.Core.Audit;
using Evraria.GstGuard.Core.Storage;
using Serilog;

namespace Evraria.GstGuard.Core.Licensing;

/// <summary>
/// Whoever asks to add a client claims a slot, or finds out there is none.
/// </summary>
public interface IClientSlots
{
    /// <summary>null = no ceiling.</summary>
    int? Limit { get; }

    SlotResult TryClaim(string gstin, string clientName);
}
