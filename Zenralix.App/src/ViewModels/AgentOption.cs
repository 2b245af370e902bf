namespace Zenralix.App.ViewModels;

/// <summary>
/// One selectable agent identity.
/// </summary>
/// <param name="UserId">The customer-independent agent identity.</param>
/// <param name="Label">The operator-visible name.</param>
/// <param name="IsCurrent">Whether this identity is the one acting now.</param>
public sealed record AgentOption(string UserId, string Label, bool IsCurrent);
