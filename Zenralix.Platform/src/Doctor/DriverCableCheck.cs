using Zenralix.Audio;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Is the wire connecting the two endpoints moving audio honestly?
///
/// Reads the driver's diagnostics ring and reports overruns, underruns and
/// format mismatches per channel. When a baseline snapshot was captured at
/// application start, the counters are measured against it; a channel that
/// appeared or vanished since then is reported against a driver restart
/// instead.
///
/// A channel the diagnostics block does not carry stays "unread": folding it
/// into ok or glitching would claim more than the driver said.
/// </summary>
public sealed class DriverCableCheck : IDoctorCheck
{
    /// <summary>
    /// This is the process-wide baseline, shared by every instance. It stays null until the first
    /// capture and is never replaced after that.
    /// </summary>
    private static Task<CableDiagSnapshot?>? appStart;

    private readonly Func<CableDiagResult> read;
    private readonly Func<Task<CableDiagSnapshot?>> since;

    public DriverCableCheck(
        Func<CableDiagResult>? read = null,
        Func<Task<CableDiagSnapshot?>>? since = null)
    {
        this.read = read ?? CableDiagnostics.Read;
        // This is read at run time, not at construction, so a check built before the capture still
        // sees the baseline once it exists.
        this.since = since ?? (() => Volatile.Read(ref appStart) ?? Task.FromResult<CableDiagSnapshot?>(null));
    }

    public string Id => "driver_cable";

    /// <summary>
    /// Record the ring as it stands now. Idempotent: the first capture is the
    /// baseline.
    /// </summary>
    /// <remarks>
    /// Read on the thread pool, not on the caller's thread.
    /// </remarks>
    public static void CaptureAppStart()
    {
        // The task is created unstarted. Only the call that wins the exchange starts it, so a task
        // that loses the race never runs and never touches the ring.
        var task = new Task<CableDiagSnapshot?>(ReadOrNull);
        if (Interlocked.CompareExchange(ref appStart, task, null) is null)
        {
            task.Start(TaskScheduler.Default);
        }
    }

    private static CableDiagSnapshot? ReadOrNull()
    {
        try
        {
            // Any failure becomes a null baseline rather than a faulted task. Awaiting it later
            // then falls back to counting from the driver's own start.
            return CableDiagnostics.Read().Snapshot;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var placeholder = DoctorFindings.Unavailable(Id, context);
        if (placeholder is not null)
        {
            return placeholder;
        }

        CableDiagResult result;
        try
        {
            // Only IO and access errors become a warning here. Any other exception passes through
            // to the caller.
            result = read();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.CableNoAnswer,
                Technical = "cable diag threw " + ex.GetType().Name,
            };
        }

        var snapshot = result.Snapshot;
        // Both a missing snapshot and an empty channel list go to Unread, so zero channels is
        // never reported as a pass.
        if (snapshot is null || snapshot.Cables is not { Count: > 0 })
        {
            return Unread(result);
        }

        // This waits for the capture started at app start. Cancellation stops only the wait, not
        // the read behind it.
        var baseline = await since().WaitAsync(ct).ConfigureAwait(false);

        var technical = new System.Text.StringBuilder();
        long trouble = 0;
        // Without a baseline the counters run from the driver's own start.
        var boundary = baseline is null ? "driver-start" : "app-start";

        for (var i = 0; i < snapshot.Cables.Count; i++)
        {
            var state = snapshot.Cables[i];
            if (baseline is not null)
            {
                // Channels are matched by position. An index past the baseline's count, or a null
                // from Since, means the channel cannot be compared.
                CableState? delta = i >= baseline.Cables.Count
                    ? null
                    : state.Since(baseline.Cables[i]);

                if (delta is { } measured)
                {
                    state = measured;
                }
                else
                {
                    // The channel arrived or left between the two snapshots:
                    // its counters are read whole, and the label says which
                    // boundary they are measured against.
                    boundary = "driver-restart";
                }
            }

            // Widened to long so that adding three counters cannot overflow. For example, 2
            // overruns, 1 underrun and 0 mismatches give 3, which means Warn.
            trouble += (long)state.Overruns + (long)state.Underruns + state.FormatMismatches;
            if (technical.Length > 0)
            {
                technical.Append(' ');
            }

            // Channels are labelled A, B, C… by index. This assumes they stay in the same order
            // between snapshots.
            var label = (char)('A' + i);
            technical.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"{label}:level={state.LevelMs:F1}ms target={state.TargetMs:F1}ms min={state.WindowMinMs:F1}ms");
            technical.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" over={state.Overruns} under={state.Underruns} mismatch={state.FormatMismatches}");
            technical.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" recentre={state.Recentres}/{state.RecentreMsDropped:F1}ms");
            technical.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" skip=w{state.WriterSkips}/{state.WriterSkippedMs:F1}ms,r{state.ReaderSkips}/{state.ReaderSkippedMs:F1}ms");
            technical.Append(state.Flowing ? " flowing" : " idle");
        }

        technical.Append(' ').Append(result.Source);
        technical.Append(System.Globalization.CultureInfo.InvariantCulture, $" since={boundary}");

        return trouble > 0
            ? new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.CableGlitching,
                Args = new[]
                {
                    trouble.ToString(System.Globalization.CultureInfo.CurrentCulture),
                },
                Technical = technical.ToString(),
            }
            : new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Pass,
                Reason = DoctorReason.CableOk,
                Technical = technical.ToString(),
            };
    }

    private DoctorFinding Unread(CableDiagResult result)
    {
        // Failures that mean "nothing to read" are skips. Only an unknown failure is a warning,
        // since the driver then failed to answer.
        var (status, reason) = result.Failure switch
        {
            CableDiagFailure.NoDevice => (DoctorStatus.Skipped, DoctorReason.CableNoDriver),
            CableDiagFailure.NotSupported => (DoctorStatus.Skipped, DoctorReason.CableNotReported),
            CableDiagFailure.Oversized => (DoctorStatus.Skipped, DoctorReason.CableNotReported),
            CableDiagFailure.DriverOlder => (DoctorStatus.Skipped, DoctorReason.CableNotReported),
            CableDiagFailure.DriverNewer => (DoctorStatus.Skipped, DoctorReason.CableAppOutdated),
            _ => (DoctorStatus.Warn, DoctorReason.CableNoAnswer),
        };

        return new DoctorFinding
        {
            CheckId = Id,
            Status = status,
            Reason = reason,
            Technical = result.Describe(),
        };
    }
}
