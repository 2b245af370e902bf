/*
 * Tones that ToneToBrush maps to brushes; Idle shares the grey fallback with unrecognised values.
 */
namespace Zenralix.App.ViewModels;

public enum StatusTone
{
    Idle,
    Active,
    Warning,
    Error,
    Info,
}
