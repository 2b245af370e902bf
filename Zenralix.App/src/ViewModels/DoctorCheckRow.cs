namespace Zenralix.App.ViewModels;

/// <summary>
/// One named check in the setup diagnostics.
/// </summary>
/// <param name="CheckId">Stable identifier.</param>
/// <param name="Title">Plain-language check name.</param>
/// <param name="Detail">Plain what-is-checked line.</param>
/// <param name="Verdict">Plain passed/failed/not-applicable text.</param>
/// <param name="Tone">Status tone.</param>
public sealed record DoctorCheckRow(string CheckId, string Title, string Detail, string Verdict, StatusTone Tone);
