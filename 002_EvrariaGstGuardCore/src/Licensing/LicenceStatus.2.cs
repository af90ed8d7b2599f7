/*
 * Lists the states a licence check can report: valid, or why not.
 */
namespace Evraria.GstGuard.Core.Licensing;

public enum LicenceStatus { Valid, Missing, Damaged, BadSignature, WrongProduct, OtherPc, Ended }
