/*
 * Maps each ZenralixEventKind to its fixed snake_case wire string through one switch with an arm
 * per listed kind. Nothing is cached or shared, so each call is a pure lookup with no required
 * call order.
 */
namespace Zenralix.Core;
/// <summary>
///     The wire name of a <see cref="ZenralixEventKind" />, spelled out case by case.
/// </summary>
public static class ZenralixEventNames
{
    /// <summary>The agreed wire name for one kind.</summary>
    public static string Wire(ZenralixEventKind kind)
    {
        // Any value without an arm, such as an integer cast to the enum that matches no listed
        // kind, falls to "unknown" rather than throwing. A new kind needs its own arm here, or it
        // is written as "unknown".
        return kind switch
        {
            ZenralixEventKind.AppStart             => "app_start",
            ZenralixEventKind.SignIn               => "sign_in",
            ZenralixEventKind.PowerOn              => "power_on",
            ZenralixEventKind.SettingsSaveFailed   => "settings_save_failed",
            ZenralixEventKind.PowerOff             => "power_off",
            ZenralixEventKind.TranslateStart       => "translate_start",
            ZenralixEventKind.TranslateStop        => "translate_stop",
            ZenralixEventKind.MintFailed           => "mint_failed",
            ZenralixEventKind.Reconnect            => "reconnect",
            ZenralixEventKind.Rotation             => "rotation",
            ZenralixEventKind.ProviderRefused      => "provider_refused",
            ZenralixEventKind.DriverInstall        => "driver_install",
            ZenralixEventKind.DoctorRun            => "doctor_run",
            ZenralixEventKind.AudioGlitches        => "audio_glitches",
            ZenralixEventKind.Latency              => "latency",
            ZenralixEventKind.Crash                => "crash",
            _                                   => "unknown"
        };
    }
}
