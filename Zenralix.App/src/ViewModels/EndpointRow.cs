namespace Zenralix.App.ViewModels;

/// <summary>One endpoint line: its text, whether it is present, and its tone.</summary>
public sealed record EndpointRow(string Text, bool Present, StatusTone Tone);
