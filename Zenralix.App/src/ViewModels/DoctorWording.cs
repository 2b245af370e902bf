using System;
using Zenralix.Platform.Doctor;

namespace Zenralix.App.ViewModels;

/// <summary>
/// <see cref="DoctorFinding"/> → what the user is shown: a resource key and its
/// ordered arguments. This is the one place a finding becomes a sentence.
/// </summary>
public static class DoctorWording
{
    /// <summary>
    /// The sentence for <paramref name="finding"/>: a check that has not answered
    /// yet says it is still running; otherwise its <see cref="DoctorFinding.Reason"/>
    /// decides the words.
    /// </summary>
    public static DoctorSentence For(DoctorFinding finding)
    {
        // A null finding throws here, before any wording is chosen.
        ArgumentNullException.ThrowIfNull(finding);

        // A running check is worded before its reason is looked at, so whatever Reason holds while
        // the status is Running is never shown.
        return finding.Status is DoctorStatus.Running
            ? Say("DoctorCheckRunning")
            : ReasonSentence(finding);
    }

    /// <summary>The resource key and argument order for each reason.</summary>
    private static DoctorSentence ReasonSentence(DoctorFinding finding)
    {
        DoctorSentence sentence;

        switch (finding.Reason)
        {
            case DoctorReason.SkippedRemoteSession:
                sentence = Say("DoctorSkippedRemote");
                break;

            case DoctorReason.DriverAllPresent:
                sentence = Say("DoctorDriverAllPresent");
                break;

            case DoctorReason.CableOk:
                sentence = Say("DoctorCableOk");
                break;

            case DoctorReason.CableGlitching:
                sentence = Say("DoctorCableGlitching", Arg(finding, 0));
                break;

            case DoctorReason.CableNotReported:
                sentence = Say("DoctorCableNotReported");
                break;

            case DoctorReason.CableAppOutdated:
                sentence = Say("DoctorCableAppOutdated");
                break;

            case DoctorReason.CableNoDriver:
                sentence = Say("DoctorCableNoDriver");
                break;

            case DoctorReason.CableNoAnswer:
                sentence = Say("DoctorCableNoAnswer");
                break;

            case DoctorReason.LevelsOk:
                sentence = Say("DoctorLevelsOk");
                break;

            case DoctorReason.LevelsMuted:
                sentence = Say("DoctorLevelsMuted", Arg(finding, 0));
                break;

            case DoctorReason.LevelsReduced:
                sentence = Say("DoctorLevelsReduced", Arg(finding, 0));
                break;

            case DoctorReason.LevelsNotRead:
                sentence = Say("DoctorLevelsNotRead");
                break;

            case DoctorReason.DriverPartial:
                sentence = Say("DoctorDriverPartial", Arg(finding, 0));
                break;

            case DoctorReason.DriverMissing:
                sentence = Say("DoctorDriverMissing");
                break;

            case DoctorReason.DriverNeedsUpdate:
                // {0} and {1} come from the finding in that order; a finding with one argument
                // still yields a sentence, with {1} empty.
                sentence = Say("DoctorDriverNeedsUpdate", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.DriverInternalIsDefault:
                // DriverInternalIsDefault and DriverAgentFacingIsDefault differ only in the flavor passed; both hand
                // over the endpoint as {0} and the previous default as {1}.
                sentence = DefaultDevice(isInternal: true, Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.DriverAgentFacingIsDefault:
                sentence = DefaultDevice(isInternal: false, Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.DevicesOk:
                sentence = Say("DoctorDevicesOk", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.DevicesNoMicrophone:
                sentence = Say("DoctorDevicesNoMicrophone");
                break;

            case DoctorReason.DevicesNoHeadset:
                sentence = Say("DoctorDevicesNoHeadset");
                break;

            case DoctorReason.DevicesMicrophoneGone:
                // {0} the missing microphone's name (may be empty), {1} the rest.
                sentence = Arg(finding, 0).Length == 0
                    ? Say("DoctorDevicesMicGone", Arg(finding, 1))
                    : Say("DoctorDevicesMicNamedGone", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.DevicesHeadsetGone:
                // {0} the missing headset's name (may be empty), {1} the rest.
                sentence = Arg(finding, 0).Length == 0
                    ? Say("DoctorDevicesHeadsetGone", Arg(finding, 1))
                    : Say("DoctorDevicesHeadsetNamedGone", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.SessionConsole:
                sentence = Say("DoctorSessionConsole");
                break;

            case DoctorReason.SessionRemote:
                // This reuses the remote-session body key rather than a Doctor-prefixed key, so
                // changing that resource also changes this sentence.
                sentence = Say("RemoteSessionBody");
                break;

            case DoctorReason.AecControlled:
                sentence = Say("DoctorAecControlled", Arg(finding, 0));
                break;

            case DoctorReason.AecUncontrollable:
                sentence = Say("DoctorAecUncontrollable", Arg(finding, 0));
                break;

            case DoctorReason.AecNotChecked:
                sentence = Say("DoctorAecNotChecked");
                break;

            case DoctorReason.ServiceOk:
                // {0} the account card's reading, {1} the provider name (may be empty).
                sentence = Arg(finding, 1).Length == 0
                    ? Say("DoctorServiceOkNoProvider", Arg(finding, 0))
                    : Say("DoctorServiceOk", Arg(finding, 0), Arg(finding, 1));
                break;

            // When the provider name is empty this falls back to the same no-provider sentence as
            // ServiceOk, so the UDP hint is only shown when a provider is named.
            case DoctorReason.ServiceOkNeedsUdp:
                // {0} the account card's reading, {1} the provider name (may be empty).
                sentence = Arg(finding, 1).Length == 0
                    ? Say("DoctorServiceOkNoProvider", Arg(finding, 0))
                    : Say("DoctorServiceOkNeedsUdp", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.ServiceSignedOut:
                sentence = Say("DoctorServiceSignedOut");
                break;

            case DoctorReason.ServiceUnreachable:
                sentence = Say("DoctorServiceUnreachable", Arg(finding, 0));
                break;

            case DoctorReason.ServiceRefused:
                // {0} the fault's plain words, {1} the HTTP code (may be empty).
                sentence = Arg(finding, 1).Length == 0
                    ? Say("DoctorServiceRefusedNoCode", Arg(finding, 0))
                    : Say("DoctorServiceRefused", Arg(finding, 0), Arg(finding, 1));
                break;

            case DoctorReason.EntitlementOk:
                sentence = Say("DoctorEntitlementOk");
                break;

            case DoctorReason.EntitlementNoLimit:
                sentence = Say("DoctorEntitlementNoLimit");
                break;

            case DoctorReason.EntitlementLow:
                sentence = Say("DoctorEntitlementLow", Arg(finding, 0));
                break;

            case DoctorReason.EntitlementExhausted:
                sentence = Say("DoctorEntitlementExhausted");
                break;

            case DoctorReason.EntitlementSignedOut:
                sentence = Say("DoctorEntitlementSignedOut");
                break;

            case DoctorReason.EntitlementExpired:
                // This shares the general session-expired key with the sign-in flow.
                sentence = Say("AuthSessionExpired");
                break;

            case DoctorReason.EntitlementUnknown:
                sentence = Say("DoctorEntitlementUnknown");
                break;

            case DoctorReason.EntitlementIncludedUsed:
                sentence = Say("DoctorEntitlementIncludedUsed");
                break;

            case DoctorReason.AuthOnCodeOnly:
                sentence = Say("DoctorAuthOnCodeOnly");
                break;

            // A reason this switch does not list also falls here, so a new reason must get its own
            // case or it is shown as a faulted check.
            default:
                // A reason this switch does not know still gets a sentence
                // rather than a throw.
                sentence = Say("DoctorCheckFaulted");
                break;
        }

        return sentence;
    }

    /// <summary>
    /// The default-device sentence: the internal flavor when
    /// <paramref name="isInternal"/>, the agent-facing one otherwise. A non-empty
    /// <paramref name="previous"/> selects the <c>Was</c> variant, which names it
    /// after <paramref name="endpoint"/>.
    /// </summary>
    public static DoctorSentence DefaultDevice(bool isInternal, string endpoint, string previous)
    {
        string key = isInternal ? "DoctorDriverInternalIsDefault" : "DoctorDriverAgentFacingIsDefault";

        // The Was key is formed by suffixing the base key, so each default-device key needs a twin
        // ending in "Was" that takes two arguments. A null or empty previous picks the
        // one-argument form; for example previous "Speakers" with the internal flavor gives
        // "DoctorDriverInternalIsDefaultWas" with (endpoint, "Speakers").
        return string.IsNullOrEmpty(previous)
            ? Say(key, endpoint)
            : Say(key + "Was", endpoint, previous);
    }

    /// <summary>
    /// The arguments keep the order given, and the resource string's placeholders must follow that
    /// order: {0} is the first argument, {1} the second.
    /// </summary>
    private static DoctorSentence Say(string key, params string[] args) =>
        new(key, args);

    /// <summary>
    /// The finding's argument at <paramref name="index"/>, or an empty string
    /// when the finding carries fewer arguments.
    /// </summary>
    private static string Arg(DoctorFinding finding, int index) =>
        index < finding.Args.Count ? finding.Args[index] : string.Empty;
}
