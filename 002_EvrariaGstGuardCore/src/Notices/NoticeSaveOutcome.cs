/*
 * Lists the possible results of attempting to save a notice record.
 */
using Serilog;

namespace Evraria.GstGuard.Core.Notices;

public enum NoticeSaveOutcome { Saved, Invalid, Conflict, Busy, ShareUnavailable, NotFound }
