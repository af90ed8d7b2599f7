namespace Evraria.GstGuard.Core.Returns;

/// <summary>One line of commentary for a month.</summary>
public sealed record Insight(string Text, string Tone, string Period);
