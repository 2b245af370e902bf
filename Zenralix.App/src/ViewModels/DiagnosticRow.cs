namespace Zenralix.App.ViewModels;

/// <summary>
/// One label/value line in the diagnostics telemetry.
/// </summary>
/// <param name="Label">Plain-language label.</param>
/// <param name="Value">Plain value.</param>
/// <param name="Tone">Status tone.</param>
public sealed record DiagnosticRow(string Label, string Value, StatusTone Tone);
