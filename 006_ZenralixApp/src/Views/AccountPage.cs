using Microsoft.UI.Xaml.Controls;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>Who is signed in, their minutes, sign-in and sign-out, and switching between the agents
/// signed in on this computer.</summary>
internal static class AccountPage
{
    public static ScrollViewer Build(AccountViewModel account)
    {
        ComboBox agents = new ComboBox { Header = Loc.T("ViewAgents"), DisplayMemberPath = "Label", MinWidth = 260 }
            .Bind(ItemsControl.ItemsSourceProperty, "Agents");
        // The switch names the agent picked in the list beside it.
        Button switchAgent = Button("SwitchAgentCommand", "ViewSwitchAgent")
            .Bind(Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandParameterProperty, "SelectedItem", source: agents);

        return Page(account,
            Text("Email"),
            Text("Tenant"),
            Text("Role"),
            Text("MinutesText", "MinutesTone"),
            Row(Button("SignInCommand", "ViewSignIn"), Button("SignOutCommand", "ViewSignOut"), Button("RefreshCommand", "ViewRefresh")),
            Row(agents, switchAgent),
            new HyperlinkButton { Content = Loc.T("ViewPortal") }.Bind(HyperlinkButton.NavigateUriProperty, "PortalUri"));
    }
}
