using System;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zenralix.Core;
/// <summary>
///     One measurement the desktop app wants to remember.
///     Built only with the named constructors below, so no call site can reach for a property that
///     should not exist and no construction needs a reflection type map. Every variable field is
///     normalised on the way in: a provider or reason that is not a short plain token becomes
///     <see cref="Unrecognised" />, a negative count becomes zero, so the serialised form can always
///     be read back the day the catalogue grows.
///     Measurements carry numbers and short tokens. They never carry a string a person typed, a
///     message a model returned, an endpoint, a key, or anything a device could read a label off —
///     that is the property that makes the event safe to send to people who never see the machine.
/// </summary>
public sealed record ZenralixEvent
{
    /// <summary>
    ///     What an unrecognised code, provider or reason is written as.
    ///     A token that is not a short plain word must degrade to <em>this</em> word rather than to
    ///     the thing the app tried to say — that is the guarantee the sender is allowed to rely on.
    /// </summary>
    public const string Unrecognised = "unrecognised";
    /// <summary>How long a catalogue token may be before it is refused outright.</summary>
    private const int MaxTokenLength = 40;
    /// <summary>What happened.</summary>
    public ZenralixEventKind Kind { get; private init; }
    /// <summary>When, in UTC.</summary>
    public DateTimeOffset At { get; private init; }
    /// <summary>
    ///     A reason code from the public catalogue, or — where the event is about which failed — a
    ///     translation provider id. Always normalised, never free text.
    /// </summary>
    public string? Code { get; private init; }
    /// <summary>A translation provider id from the public catalogue.</summary>
    public string? Provider { get; private init; }
    /// <summary>Which way of the conversation the event is about.</summary>
    public Direction? Leg { get; private init; }
    /// <summary>Whether it ended the conversation rather than one part of it.</summary>
    public bool? Terminal { get; private init; }
    /// <summary>How long the timed step took, in whole milliseconds.</summary>
    public int? DurationMs { get; private init; }
    /// <summary>Which attempt this was — 1 is the first.</summary>
    public int? Attempt { get; private init; }
    /// <summary>
    ///     The numeric operating-system code behind a failure whose <b>number</b> the documentation
    ///     explains. The number only — never the system's text for it. <see langword="null" />
    ///     when the failure did not carry one, which is the honest answer, not a missing field.
    /// </summary>
    public int? WindowsError { get; private init; }
    /// <summary>How many times during a conversation the sound arrived too late to be played as well.</summary>
    public long? Underruns { get; private init; }
    /// <summary>How many times the sound was dropped because nothing had been listening.</summary>
    public long? Overruns { get; private init; }
    /// <summary>How many sounds were dropped outright over an outage that outlived the short wait.</summary>
    public long? DroppedFrames { get; private init; }
    /// <summary>How many observations the percentiles were taken over.</summary>
    public int? Samples { get; private init; }
    /// <summary>
    /// Percentiles of one leg's latency, each clamped to zero or more by AsDuration; nothing here
    /// checks that P50 ≤ P95 ≤ P99, so the order is whatever the caller measured.
    /// </summary>
    public int? P50Ms { get; private init; }
    public int? P95Ms { get; private init; }
    public int? P99Ms { get; private init; }
    /// <summary>How many checks came back as planned and how many did not.</summary>
    public int? Passed { get; private init; }
    /// <summary>
    /// Warned and Failed sit beside Passed; each is clamped to zero on the way in, so a negative
    /// count from a miscounting check reads as zero rather than as credit.
    /// </summary>
    public int? Warned { get; private init; }
    public int? Failed { get; private init; }
    /// <summary>Starts an event of the given kind, stamped with the current time.</summary>
    private ZenralixEvent(ZenralixEventKind kind)
    {
        // Kind and At are set here and nowhere else; every builder starts from this constructor,
        // so no event can exist without a kind and a UTC stamp.
        Kind = kind;
        // UtcNow rather than Now, so the stamp carries a zero offset and two events from the same
        // machine compare correctly across a time-zone change.
        At = DateTimeOffset.UtcNow;
    }
    // ---------------------------------------------------------------- builders
    /// <summary>The app came up.</summary>
    public static ZenralixEvent AppStart()
    {
        return new ZenralixEvent(ZenralixEventKind.AppStart);
    }
    /// <summary>Signing in finished, one way or the other.</summary>
    /// <param name="ok">Whether it finished in the signed-in state.</param>
    /// <param name="code">The normalised reason — "ok", "needssetup", "cancelled", "failed".</param>
    public static ZenralixEvent SignIn(bool ok, string? code = null)
    {
        // With no explicit code the outcome picks the word: SignIn(true) records "ok",
        // SignIn(false) records "failed". An explicit code wins even if it contradicts ok.
        return new ZenralixEvent(ZenralixEventKind.SignIn) { Code = AsToken(code ?? (ok ? "ok" : "failed")) };
    }
    /// <summary>The virtual machine was brought up ready for audio.</summary>
    public static ZenralixEvent PowerOn(bool ok, int durationMs, string? code = null)
    {
        // Same defaulting as SignIn, and the duration is clamped, so PowerOn(true, -5) records
        // "ok" with 0 ms.
        return new ZenralixEvent(ZenralixEventKind.PowerOn) { Code = AsToken(code ?? (ok ? "ok" : "failed")), DurationMs = AsDuration(durationMs) };
    }
    /// <summary>The settings approved at the OS boundary could not be stored.</summary>
    /// <param name="reason">The normalised reason — "perm", "io" or "failed".</param>
    public static ZenralixEvent SettingsSaveFailed(string reason)
    {
        return new ZenralixEvent(ZenralixEventKind.SettingsSaveFailed) { Code = AsToken(reason) };
    }
    /// <summary>The virtual machine was stopped.</summary>
    public static ZenralixEvent PowerOff(int durationMs)
    {
        return new ZenralixEvent(ZenralixEventKind.PowerOff) { DurationMs = AsDuration(durationMs) };
    }
    /// <summary>Translation began.</summary>
    public static ZenralixEvent TranslateStart(string? provider = null)
    {
        return new ZenralixEvent(ZenralixEventKind.TranslateStart) { Provider = AsToken(provider) };
    }
    /// <summary>Translation ended, and why.</summary>
    /// <param name="reason">The normalised reason — "user", "cancelled", "error".</param>
    public static ZenralixEvent TranslateStop(string reason, int durationMs)
    {
        return new ZenralixEvent(ZenralixEventKind.TranslateStop)
        {
            Code = AsToken(reason),
            DurationMs = AsDuration(durationMs)
        };
    }
    /// <summary>A way of the conversation could not be started.</summary>
    public static ZenralixEvent MintFailed(Direction leg, string? provider, string? code, bool terminal)
    {
        return new ZenralixEvent(ZenralixEventKind.MintFailed) { Leg = leg, Provider = AsToken(provider), Code = AsToken(code), Terminal = terminal };
    }
    /// <summary>A way of the conversation was re-established after a short outage.</summary>
    /// <param name="attempt">1 is the first attempt after the outage began.</param>
    public static ZenralixEvent Reconnect(Direction leg, int attempt, string? code = null)
    {
        // Attempt is clamped at zero, not at one, so a caller passing 0 or a negative number
        // records 0 rather than a first attempt.
        return new ZenralixEvent(ZenralixEventKind.Reconnect) { Leg = leg, Attempt = Math.Max(0, attempt), Code = AsToken(code) };
    }
    /// <summary>The app moved a way of the conversation to the next allowed provider.</summary>
    public static ZenralixEvent Rotation(Direction leg, string provider)
    {
        return new ZenralixEvent(ZenralixEventKind.Rotation) { Leg = leg, Provider = AsToken(provider) };
    }
    /// <summary>A provider refused, and the reason survived at least as long as the provider.</summary>
    public static ZenralixEvent ProviderRefused(Direction leg, string? provider, string? code, bool terminal)
    {
        return new ZenralixEvent(ZenralixEventKind.ProviderRefused) { Leg = leg, Provider = AsToken(provider), Code = AsToken(code), Terminal = terminal };
    }
    /// <summary>The virtual audio device was installed, or was not, and why.</summary>
    /// <param name="outcome">The normalised outcome — "installed", "failed".</param>
    /// <param name="windowsError">
    ///     The numeric operating-system code when that is the cause; 0 when the failure had no
    ///     number to give. The number never gains anything the documentation does not already say.
    /// </param>
    public static ZenralixEvent DriverInstall(string outcome, int windowsError = 0)
    {
        // Zero is the "no number" sentinel and becomes null, so a genuine system code of 0 cannot
        // be recorded; any nonzero value, negative HRESULT-style ones included, is kept as is.
        return new ZenralixEvent(ZenralixEventKind.DriverInstall) { Code = AsToken(outcome), WindowsError = windowsError == 0 ? null : windowsError };
    }
    /// <summary>The planned checks were run, and how they came back.</summary>
    public static ZenralixEvent DoctorRun(int passed, int warned, int failed)
    {
        // Each count is clamped independently; DoctorRun(3, -1, 2) records 3 passed, 0 warned, 2
        // failed.
        return new ZenralixEvent(ZenralixEventKind.DoctorRun) { Passed = Math.Max(0, passed), Warned = Math.Max(0, warned), Failed = Math.Max(0, failed) };
    }
    /// <summary>The rolled-up audio glitch counters for a conversation.</summary>
    public static ZenralixEvent AudioGlitches(long underruns, long overruns, long droppedFrames)
    {
        // The counters are long because they roll up a whole conversation; negatives still clamp
        // to zero.
        return new ZenralixEvent(ZenralixEventKind.AudioGlitches) { Underruns = Math.Max(0, underruns), Overruns = Math.Max(0, overruns), DroppedFrames = Math.Max(0, droppedFrames) };
    }
    /// <summary>The latency distribution over a conversation for one way of it.</summary>
    public static ZenralixEvent Latency(Direction leg, int samples, int p50Ms, int p95Ms, int p99Ms)
    {
        return new ZenralixEvent(ZenralixEventKind.Latency) { Leg = leg, Samples = Math.Max(0, samples), P50Ms = AsDuration(p50Ms), P95Ms = AsDuration(p95Ms), P99Ms = AsDuration(p99Ms) };
    }
    /// <summary>Something thrown inside the app that no specific feature was meant to allow.</summary>
    /// <remarks>
    ///     Recorded as the <b>name</b> of the exception type only — never its message, which in this
    ///     application may echo a response body or a key back verbatim, and never the stack,
    ///     which on a user's machine carries their profile path.
    /// </remarks>
    public static ZenralixEvent Crash(Exception exception, bool fatal)
    {
        // Only the type's simple name passes through AsToken, so a generic or nested type whose
        // name holds a character outside the allowed set, such as a backtick, records
        // "unrecognised". A null exception gives a null code rather than throwing.
        return new ZenralixEvent(ZenralixEventKind.Crash) { Code = AsToken(exception?.GetType().Name), Terminal = fatal };
    }
    /// <summary>Normalises a short token, so anything that is not a plain short word reads as a known word.</summary>
    private static string? AsToken(string? value)
    {
        // Null passes through as null so an optional field stays absent in the serialised form
        // rather than reading "unrecognised".
        if (value == null)
            return null;
        // An empty token, or one longer than any catalogue token, is refused outright.
        if (value.Length > MaxTokenLength || value.Length == 0)
            return Unrecognised;
        foreach (var ch in value)
        {
            // ASCII ranges are written out rather than char.IsLetterOrDigit, which would accept
            // letters and digits from any script.
            var allowed = ch is >= 'a' and <= 'z'
                                         || ch is >= 'A' and <= 'Z'
                                         || ch is >= '0' and <= '9'
                                         || ch is '-' or '.' or '_';
            if (!allowed)
                return Unrecognised;
        }
        // Lower-casing comes after validation, so "OK" and "ok" record the same token; only ASCII
        // reaches here, so invariant casing cannot change the length.
        return value.ToLowerInvariant();
    }
    /// <summary>Clamps a duration so a clock that stepped backwards cannot produce a negative one.</summary>
    private static int? AsDuration(int milliseconds)
    {
        // Returns int? only so the builders can assign it to nullable properties directly; it
        // never returns null.
        return Math.Max(0, milliseconds);
    }
}
