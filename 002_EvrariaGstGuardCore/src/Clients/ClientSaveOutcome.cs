/*
 * Lists the possible results of attempting to save a client record.
 */
using Serilog;

namespace Evraria.GstGuard.Core.Clients;

public enum ClientSaveOutcome { Saved, Invalid, SlotRefused, Busy, ShareUnavailable, NotFound }
