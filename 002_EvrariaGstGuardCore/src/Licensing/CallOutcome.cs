/*
 * Lists the three results of a licensing call: accepted, refused, or unreachable.
 */
namespace Evraria.GstGuard.Core.Licensing;

public enum CallOutcome { Ok, Refused, Unreachable }
