namespace Zenralix.App.ViewModels;

public sealed partial class SessionViewModel
{
    /// <summary>Whether the idle-stop warning is up; "keep translating" is offered only then.</summary>
    public bool ShowIdleWarning => IdleWarningText.Length > 0;
}
