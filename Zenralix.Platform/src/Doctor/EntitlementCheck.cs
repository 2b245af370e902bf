using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

// The operator's meeting-minute standing: no limit and an owner grant pass, a healthy
// balance passes, a low one warns, an exhausted one fails, and anything unread is
// Unknown.
//
// The entitlement is the one check here that talks to the network, so the network
// being down turns into a WARN, never a FAIL.
public sealed class EntitlementCheck : IDoctorCheck
{
    public string Id => "entitlement";

    public async Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The state read here is the snapshot taken before the run; anything other than a
        // signed-in account fails without touching the network.
        AuthKind signedIn = context.State.Auth.Kind;
        if (context.Services == null || signedIn != AuthKind.SignedIn)
        {
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = signedIn == AuthKind.Guest
                    ? DoctorReason.AuthOnCodeOnly
                    : DoctorReason.EntitlementSignedOut,
                Technical = $"auth={signedIn}",
            };
        }

        // Re-reads the live account, so a sign-out after the snapshot is caught below rather than
        // reported as a usage figure.
        DoctorAccountProbe probe = await context.Services.ProbeAccountAsync(ct)
            .ConfigureAwait(false);
        // An unreachable service is a WARN with EntitlementUnknown, never a FAIL, and a null
        // failure code renders as "unknown".
        if (!probe.Reached)
        {
            // The failure code, verbatim, goes into the technical line.
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.EntitlementUnknown,
                Technical = "code=" + (probe.FailureCode ?? "unknown"),
            };
        }
        if (probe.Kind != AuthKind.SignedIn)
        {
            // Timing race: sign-out landed between the two looks.
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = probe.Kind == AuthKind.Guest
                    ? DoctorReason.AuthOnCodeOnly
                    : DoctorReason.EntitlementSignedOut,
                Technical = $"auth={probe.Kind}",
            };
        }

        // A null usage still goes through StandingOf; whatever it returns decides the verdict, and
        // the technical line prints "null" for each absent field.
        UsageSummary? usage = probe.Usage;
        MinutesStanding standing = UsageSummary.StandingOf(usage);
        // Invariant culture keeps the decimal point stable across locales, e.g. 12.5 renders
        // "12.5" and 7 renders "7".
        string left = usage?.MinutesLeft is double minutesLeft
            ? minutesLeft.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : "null";
        string stopsAtZero = usage != null && usage.StopsAtZero ? "true" : "false";
        string technical = $"left={left} stops_at_zero={stopsAtZero} "
            + $"basis={usage?.MinutesBasis ?? "null"} "
            + $"floor={30d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";

        (DoctorStatus status, DoctorReason reason) = standing switch
        {
            MinutesStanding.NoLimit => (DoctorStatus.Pass, DoctorReason.EntitlementNoLimit),
            MinutesStanding.IncludedUsed => (DoctorStatus.Pass, DoctorReason.EntitlementIncludedUsed),
            MinutesStanding.Exhausted => (DoctorStatus.Fail, DoctorReason.EntitlementExhausted),
            MinutesStanding.Low => (DoctorStatus.Warn, DoctorReason.EntitlementLow),
            MinutesStanding.Left => (DoctorStatus.Pass, DoctorReason.EntitlementOk),
            // Unknown -- nothing here to call healthy nor exhausted.
            _ => (DoctorStatus.Warn, DoctorReason.EntitlementUnknown),
        };
        // Only a Low standing with a known balance carries an argument, the rounded whole minutes:
        // 4.6 becomes "5". Every other case passes an empty array.
        string[] args = standing == MinutesStanding.Low && usage?.MinutesLeft is double low
            ? new[] { Math.Round(low).ToString("0", System.Globalization.CultureInfo.InvariantCulture) }
            : Array.Empty<string>();

        return new DoctorFinding
        {
            CheckId = Id,
            Status = status,
            Reason = reason,
            Args = args,
            Technical = technical,
        };
    }
}
