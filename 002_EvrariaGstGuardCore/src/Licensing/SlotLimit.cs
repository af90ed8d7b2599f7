namespace Evraria.GstGuard.Core.Licensing;

/// <summary>Granted, or refused with a message saying why. A record, because callers switch on
/// Granted and never mutate it.</summary>
public sealed record SlotResult(bool Granted, string? Message = null)
{
    /// <summary>
    /// One shared instance serves every grant, and the positional record gives callers no way to
    /// change it.
    /// </summary>
    public static readonly SlotResult Ok = new(true);
    public static SlotResult Refused(string message) => new(false, message);
}

/// <summary>
/// Slot policy with no limit: every claim is granted.
/// </summary>
public sealed class UnlimitedClientSlots : IClientSlots
{
    /// <summary>
    /// Null means no cap at all, not a cap of zero.
    /// </summary>
    public int? Limit => null;

    public SlotResult TryClaim(string gstin, string clientName) => SlotResult.Ok;
}
