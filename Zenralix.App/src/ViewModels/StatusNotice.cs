namespace Zenralix.App.ViewModels;

/// <summary>A line of status text together with the tone it is shown in.</summary>
public sealed record StatusNotice(string Text, StatusTone Tone);
