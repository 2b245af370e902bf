namespace Zenralix.Platform;

/// <summary>
/// An agent whose sign-in this machine keeps, so the app can switch to it without another
/// browser sign-in.
/// </summary>
/// <param name="UserId">What <see cref="CredentialStore.SwitchTo"/> takes.</param>
/// <param name="Label">What the agent is shown as: the e-mail address, else the id.</param>
public sealed record KnownAgent(string UserId, string Label);
