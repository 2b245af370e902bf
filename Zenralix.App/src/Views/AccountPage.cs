/*
 * Lays out the account tab as one scrolling column. Each control binds by property name to the
 * AccountViewModel set as the page's DataContext, so that model decides what shows and which
 * buttons work.
 */
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>Who is signed in, their minutes, sign-in and sign-out, and switching between the agents
/// signed in on this computer.</summary>
internal static class AccountPage
{
    /// <summary>
    /// The agent picker and its switch button share one row, which hides while HasOtherAgents is
    /// false; the picker shows each AgentOption's Label. The portal link's label is read from the
    /// string table once, when the page is built.
    /// </summary>
    public static ScrollViewer Build(AccountViewModel account) => Page(account,
        Text("SignedInText"),
        Text("Email"),
        Text("Tenant"),
        Text("Role"),
        Text("MinutesText", "MinutesTone").ShownBy("HasMinutes"),
        Text("TerminologySummary"),
        Row(Button("SignInCommand", textPath: "SignInText"),
            Button("SignOutCommand", textPath: "SignOutText"),
            Button("RefreshCommand", textPath: "RefreshText")),
        Row(Choice("Agents", "SelectedAgent", "ViewAgents"), Button("SwitchAgentCommand", textPath: "SwitchAgentText"))
            .ShownBy("HasOtherAgents"),
        new HyperlinkButton { Content = Loc.T("ViewPortal") }.Bind(HyperlinkButton.NavigateUriProperty, "PortalUri"));
}
