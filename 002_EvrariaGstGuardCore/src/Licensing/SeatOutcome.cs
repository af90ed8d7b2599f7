/*
 * Lists the results of requesting a seat: granted, full, refused or unreachable.
 */
namespace Evraria.GstGuard.Core.Licensing;

public enum SeatOutcome { Granted, Full, Refused, Unreachable }
