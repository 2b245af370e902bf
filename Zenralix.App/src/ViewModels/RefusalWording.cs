namespace Zenralix.App.ViewModels;

/// <summary>The desktop's word for each reason the translation authority can refuse a request.</summary>
public static class RefusalWording
{
    /// <summary>The translation-authority reason codes, mapped to the keys holding their wording. Returns null for
    /// a code this build does not word.</summary>
    public static string? KeyFor(string code) => code switch
    {
        "invalid_key" => "ErrKeyRejected",
        "service_disabled" => "ErrProviderUnavailable",
        "provider_key_missing" => "ErrKeyRejected",
        "circuit_open" => "ErrProviderUnavailable",
        "trial_exhausted" => "ErrTrialExhausted",
        "desktop_upgrade_required" => "ErrDesktopOutdated",
        "extension_upgrade_required" => "ErrDesktopOutdated",
        "ice_timeout" => "ErrMediaPathBlocked",
        "proxy_refused" => "ErrProxyRefused",
        "intermediary_response" => "ErrIntermediaryResponse",
        "same_language" => "NoticeSameLanguage",
        _ => null,
    };
}
