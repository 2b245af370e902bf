using System.Collections.Concurrent;
using System.Text.Json;

namespace Zenralix.Core;

/// <summary>
/// Every translation state is a separate <see cref="LegState"/>, so
/// foreground playback and muted background translation are the same machine.
/// </summary>
public sealed record AppState
{
    public AuthState Auth { get; init; } = new();
    public DriverState Driver { get; init; } = new();
    public DeviceState Devices { get; init; } = new();
    public Settings Settings { get; init; } = Settings.Defaults;
    /// <summary>
    /// Has no initializer, so a fresh state starts with the type's default value.
    /// </summary>
    public PowerState Power { get; init; }
    public bool TranslateIntent { get; init; }
    public bool OnHold { get; init; }
    public DateTimeOffset? HeldAt { get; init; }
    public DateTimeOffset? IdleStopAt { get; init; }
    public DateTimeOffset? SameLanguageStopAt { get; init; }
    public bool SecurePaused { get; init; }
    public bool Stopping { get; init; }
    /// <summary>
    /// Each leg is created with its own direction already set, so the two legs can share one state
    /// machine.
    /// </summary>
    public LegState Incoming { get; init; } = new() { Direction = Direction.Incoming };
    public LegState Outgoing { get; init; } = new() { Direction = Direction.Outgoing };

    /// <summary>The sender's last-known endpoint levels. Like
    /// <see cref="CallerAudio"/>, it is not call state, only what
    /// is shown on the level row. Replaced wholesale by each
    /// <see cref="ClientEvent.EndpointLevels"/> snapshot (the full state, not a delta).</summary>
    public ZenralixEndpointLevels EndpointLevels { get; init; } = new();

    /// <summary>True while translation is intended or running on either leg.</summary>
    public bool IsCallActive =>
        TranslateIntent ||
        Incoming.State != TranslateState.Idle ||
        Outgoing.State != TranslateState.Idle;

    /// <summary>
    /// What the Windows app is currently delivering as the Translation voice.
    /// </summary>
    public CallerAudioState CallerAudio { get; init; } = new();

    /// <summary>Terminology as last loaded, tagged with the account it was loaded for.</summary>
    public TerminologyState? Terminology { get; init; }

    /// <summary>Terminology ready to use — loaded for this exact signed-in
    /// account. Otherwise null.</summary>
    public TerminologyState? TerminologyNow
    {
        get
        {
            // A terminology snapshot with an empty account tag never counts as ready, even if the
            // signed-in account's id is also empty.
            if (Terminology is not { } t ||
                Auth.Kind != AuthKind.SignedIn ||
                t.ForUserId.Length <= 0 ||
                !string.Equals(t.ForUserId, Auth.UserId, StringComparison.Ordinal)) return null;
            // Reached only when the snapshot was loaded for exactly this signed-in account,
            // compared ordinally, so ids differing only in case do not match.
            return t;
        }
    }

    /// <summary>The newest refusal on the wire.</summary>
    public CallRefusal? Refusal { get; init; }

    /// <summary>The refusal this moment's own words refer to — computed, NOT
    /// stored. While translation is intended, a same-language refusal does
    /// not describe the present moment.</summary>
    public CallRefusal? StatusRefusal
    {
        get
        {
            // A same_language_pair refusal is hidden only while translation is intended; every
            // other refusal, and this one once intent drops, passes through unchanged.
            if (!TranslateIntent || Refusal?.Code != CallRefusalCodes.SameLanguagePair) return Refusal;
            return null;
        }
    }

    /// <summary>Usage minutes per direction. Ephemeral: never stored.</summary>
    public UsageSummary? Usage { get; init; }

    /// <summary>How much of the running call to keep as text, for this moment
    /// — the account's answer.</summary>
    public TranscriptPolicy TranscriptPolicy { get; init; } = TranscriptPolicy.Unread;

    /// <summary>What applies NOW: <see cref="TranscriptPolicy"/> if it was
    /// given for the account that is actually signed in, otherwise
    /// <c>Unread</c>. The policy must never cross into a different
    /// account — the same rule as <see cref="TerminologyNow"/>.</summary>
    public TranscriptPolicy TranscriptPolicyNow =>
        TranscriptPolicy.AppliesTo(Auth.UserId) ? TranscriptPolicy : TranscriptPolicy.Unread;

    /// <summary>Sharing anonymous usage — this computer's choice, not the account's.</summary>
    public UsageSharing UsageSharing { get; init; } = UsageSharing.Off;

    /// <summary>Until when this computer will share for the signed-in account, read
    /// through <see cref="UsageSharing.UntilFor"/> — so one person's grant runs
    /// out on its own and can never switch another's on. Null when nobody is
    /// signed in.</summary>
    public DateTimeOffset? UsageSharingUntil(DateTimeOffset now) =>
        Auth.Kind == AuthKind.SignedIn ? UsageSharing.UntilFor(Auth.UserId, now) : null;

    /// <summary>Whether this account's sharing window is running and its notice
    /// has not yet been seen for this exact window.</summary>
    public bool UsageSharingNoticeDue(DateTimeOffset now)
    {
        // Nobody signed in, or no running window for this account, means no notice is due.
        if (UsageSharingUntil(now) is not { } until) return false;
        // The seen mark is tied to both account and window end, so a new window, or another
        // account, makes the notice due again.
        return !string.Equals(Settings.UsageSharingNoticeSeen,
            Core.UsageSharing.NoticeMark(Auth.UserId, until), StringComparison.Ordinal);
    }

    /// <summary>Whether usage is recorded now: the agent's own switch, or a running sharing
    /// window for this account, which turning the switch off leaves standing.</summary>
    public bool RecordsUsage(DateTimeOffset now) =>
        Settings.TelemetryEnabled || UsageShareAllowed(now);

    /// <summary>Whether recorded usage may leave this machine now: only inside this signed-in
    /// account's own sharing window.</summary>
    public bool UsageShareAllowed(DateTimeOffset now) => UsageSharingUntil(now) is not null;

    /// <summary>
    /// Null when no call app is known.
    /// </summary>
    public CallAppState? CallApp { get; init; }

    /// <summary>The shipped version of this copy. "0.0.0" until set.</summary>
    public string AppVersion { get; init; } = "0.0.0";
}

public sealed record CallAppState
{
    /// <summary>
    /// All three members are required, so a call app is never half-described.
    /// </summary>
    public required string Name { get; init; }
    public required int ProcessId { get; init; }
    public required bool Active { get; init; }
}
