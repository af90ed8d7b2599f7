/*
 * Lists the results of trying to take a lock: acquired, busy or share unavailable.
 */
using System.Text.Json;
using Serilog;

namespace Evraria.GstGuard.Core.Storage;

public enum LockOutcome { Acquired, Busy, ShareUnavailable }
