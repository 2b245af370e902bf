using Zenralix.App.Localization;
using Zenralix.App.Mvvm;
using Zenralix.App.Services;
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The account tab: who is signed in and for which organisation, the other agents this machine
/// keeps a sign-in for, the minutes left and the portal link. Sign-in, sign-out and switching are
/// refused during a call, as the host refuses them.
/// </summary>
public sealed class AccountViewModel : ObservableObject
{
    private readonly AppHost host;
    private AppState state = new();
    private AgentOption? selectedAgent;

    public AccountViewModel(AppHost host, Action<Exception> report)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(report);
        this.host = host;
        SignInCommand = new AsyncRelayCommand(() => AndListAgents(host.SignInAsync()), () => !state.IsCallActive, report);
        SignOutCommand = new AsyncRelayCommand(
            () => AndListAgents(host.SignOutAsync()), () => IsSignedIn && !state.IsCallActive, report);
        SwitchAgentCommand = new AsyncRelayCommand(
            () => AndListAgents(host.SwitchAgentAsync(selectedAgent!.UserId)),
            () => selectedAgent is { IsCurrent: false } && !state.IsCallActive,
            report);
        RefreshCommand = new AsyncRelayCommand(() => host.RefreshAccountAsync(), () => IsSignedIn, report);
        Apply(host.State.Current);
        ListAgents();
    }

    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }

    /// <summary>Switches to <see cref="SelectedAgent"/>, without the browser.</summary>
    public AsyncRelayCommand SwitchAgentCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public string SignInText => Loc.T("BtnSignIn");
    public string SignOutText => Loc.T("BtnSignOut");
    public string SwitchAgentText => Loc.T("BtnSwitchAgent");
    public string RefreshText => Loc.T("BtnRefreshAccount");

    public bool IsSignedIn => state.Auth.Kind == AuthKind.SignedIn;

    public string SignedInText => IsSignedIn
        ? Loc.Format("AccountSignedInAs", state.Auth.Email ?? state.Auth.UserId ?? string.Empty)
        : Loc.T("AccountSignedOut");

    public string Email => state.Auth.Email ?? string.Empty;
    public string Tenant => state.Auth.TenantName ?? string.Empty;
    public string Role => state.Auth.Role ?? string.Empty;

    /// <summary>Every agent this machine keeps a sign-in for, the current one marked.</summary>
    public IReadOnlyList<AgentOption> Agents { get; private set; } = [];

    public bool HasOtherAgents => Agents.Any(a => !a.IsCurrent);

    /// <summary>The agent <see cref="SwitchAgentCommand"/> switches to.</summary>
    public AgentOption? SelectedAgent
    {
        get => selectedAgent;
        set
        {
            if (Set(ref selectedAgent, value))
            {
                SwitchAgentCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string MinutesText => MinutesBand.Of(state.Usage).Text;

    public bool HasMinutes => MinutesText.Length > 0;
    public StatusTone MinutesTone => MinutesBand.Of(state.Usage).Warns ? StatusTone.Warning : StatusTone.Idle;
    public string TerminologySummary => TerminologyWording.Describe(state.TerminologyNow);

    /// <summary>Where the account, its minutes and its organisation are managed.</summary>
    public Uri PortalUri => host.PortalUri;

    public void Apply(AppState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        var identityChanged = next.Auth.Kind != state.Auth.Kind || next.Auth.UserId != state.Auth.UserId;
        state = next;
        if (identityChanged)
        {
            ListAgents();
        }
        RaiseAll(nameof(IsSignedIn), nameof(SignedInText), nameof(Email), nameof(Tenant), nameof(Role),
            nameof(MinutesText), nameof(HasMinutes), nameof(MinutesTone), nameof(TerminologySummary), nameof(PortalUri));
        SignInCommand.RaiseCanExecuteChanged();
        SignOutCommand.RaiseCanExecuteChanged();
        SwitchAgentCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
    }

    /// <summary>The saved sign-ins change with the credentials, not with the state, so they are
    /// listed again after each command.</summary>
    private async Task AndListAgents(Task work)
    {
        try
        {
            await work;
        }
        finally
        {
            ListAgents();
        }
    }

    private void ListAgents()
    {
        IReadOnlyList<KnownAgent> known;
        try
        {
            known = host.KnownAgents();
        }
        catch (CredentialStoreException)
        {
            // Saved sign-ins that cannot be listed are not offered; signing in stays possible.
            known = [];
        }
        Agents = [.. known.Select(a => new AgentOption(a.UserId, a.Label, a.UserId == host.State.Current.Auth.UserId))];
        SelectedAgent = null;
        RaiseAll(nameof(Agents), nameof(HasOtherAgents));
    }
}
