/*
 * Shared enumerations and string-constant groups for states, event and message kinds, and the
 * codes and keys the app passes around as text.
 */
namespace Zenralix.Core;

public enum AuthKind
{
    /// <summary>
    /// The first member has the value 0, so a default AuthKind reads as SignedOut.
    /// </summary>
    SignedOut,
    SignedIn,
    Expired,
    /// <summary>Signed in on an access code only, with no account behind it.</summary>
    Guest,
}

public enum CallerAudio
{
    /// <summary>
    /// Idle is value 0, so an unset CallerAudio reads as Idle.
    /// </summary>
    Idle,
    Waiting,
    Live,
    Held,
    CaptionsOnly,
    Recovering,
    Failed,
}

public enum DriverStatus
{
    /// <summary>Not probed yet, so a fresh state does not read as missing.</summary>
    Unknown,
    Missing,
    Partial,
    Installed,
    NeedsUpdate,
}

public enum DriverAttention
{
    None,
    Missing,
    InternalIsDefault,
    Partial,
    AgentFacingIsDefault,
    NeedsUpdate,
}

public enum PowerState
{
    /// <summary>
    /// Off is value 0, so a default PowerState is Off.
    /// </summary>
    Off,
    Starting,
    On,
    Error,
    /// <summary>On, with a part of the graph degraded.</summary>
    OnWithWarning,
}

public enum TranslateState
{
    Idle,
    Connecting,
    Live,
    Rotating,
    Reconnecting,
    Error,
    /// <summary>The other side interrupted this one: its queued audio is discarded.</summary>
    Interrupted,
    Muted,
}

/// <summary>
/// Members get implicit values in declaration order, so inserting one in the middle renumbers every
/// member after it, which changes any value stored or sent as an integer.
/// </summary>
public enum ZenralixEventKind
{
    AppStart,
    SignIn,
    PowerOn,
    SettingsSaveFailed,
    PowerOff,
    TranslateStart,
    TranslateStop,
    MintFailed,
    Reconnect,
    Rotation,
    ProviderRefused,
    DriverInstall,
    DoctorRun,
    AudioGlitches,
    Latency,
    Crash,
}

public enum MessageKind
{
    /// <summary>
    /// Audio is value 0, so a default MessageKind reads as Audio rather than Unknown.
    /// </summary>
    Audio,
    Transcript,
    UtteranceEnd,
    StreamEnd,
    Error,
    Unknown,
}

public static class SecurePauseReasons
{
    /// <summary>
    /// Callers receive each constant's string value, not its name, so changing a value changes the
    /// text they match on.
    /// </summary>
    public const string Manual = "manual";
    public const string CallEnded = "call_ended";
}

public static class CallerSilenceReasons
{
    public const string Provider = "provider";
    public const string Entitlement = "entitlement";
    public const string AudioGraph = "audio_graph";
    public const string EndpointMuted = "endpoint_muted";
    public const string CustomerUnheard = "customer_unheard";
}

public static class CallRefusalCodes
{
    public const string CallAlreadyActive = "call_already_active";
    public const string CallOnHold = "call_on_hold";
    public const string WorkstationBusy = "workstation_busy";
    public const string StoppedIdle = "stopped_idle";
    /// <summary>
    /// These two codes are distinct strings, one for the same language and one for the same
    /// language pair.
    /// </summary>
    public const string SameLanguage = "same_language";
    public const string SameLanguagePair = "same_language_pair";
    public const string UnplayableAudio = "unplayable_audio";
    public const string IceTimeout = "ice_timeout";
}

public static class EndpointLevelNoticeKeys
{
    /// <summary>
    /// Each key is its member name with a "Level" prefix.
    /// </summary>
    public const string MutedOutbound = "LevelMutedOutbound";
    public const string MutedInbound = "LevelMutedInbound";
    public const string ReducedOutbound = "LevelReducedOutbound";
    public const string ReducedInbound = "LevelReducedInbound";
}

public enum TelemetrySinkScope
{
    /// <summary>
    /// ThisMachineOnly is value 0, so a default scope keeps data on this machine.
    /// </summary>
    ThisMachineOnly,
    LeavesThisMachine,
}

public enum Direction
{
    Incoming,
    Outgoing,
}

public enum MinutesStanding
{
    /// <summary>
    /// Unknown is value 0, so a default MinutesStanding is Unknown rather than NoLimit.
    /// </summary>
    Unknown,
    NoLimit,
    Left,
    Low,
    Exhausted,
    IncludedUsed,
}
