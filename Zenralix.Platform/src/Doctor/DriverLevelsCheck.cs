using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Platform.Doctor;

/// <summary>
/// Is any endpoint sitting at zero in Windows' own sound settings.
///
/// A muted endpoint is digital silence on that leg, and nothing in the
/// driver's counters will say so. The report says only what it can prove:
/// this endpoint is at zero, or turned down, while it sits on the path.
/// </summary>
public sealed class DriverLevelsCheck : IDoctorCheck
{
    private readonly Func<IReadOnlyList<AudioDevice>, ZenralixEndpointLevels> read;

    /// <summary>
    /// The reader can be injected. By default it is the audio layer's endpoint level reader.
    /// </summary>
    public DriverLevelsCheck(Func<IReadOnlyList<AudioDevice>, ZenralixEndpointLevels>? read = null)
    {
        this.read = read ?? Zenralix.Audio.EndpointLevelReader.Read;
    }

    public string Id => "driver_levels";

    public Task<DoctorFinding> RunAsync(DoctorContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var placeholder = DoctorFindings.Unavailable(Id, context);
        if (placeholder is not null)
        {
            return Task.FromResult(placeholder);
        }

        Zenralix.Core.ZenralixEndpointLevels? levels;
        try
        {
            levels = read(context.Devices);
        }
        catch (Exception ex) when (ex is IOException or COMException or Zenralix.Audio.AudioHostException)
        {
            levels = null;
        }

        if (levels is null || levels.NoneRead)
        {
            // Not being able to read a level is not finding zero, and the
            // check reports what it could not do rather than passing.
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Skipped,
                Reason = DoctorReason.LevelsNotRead,
                Technical = levels?.Describe() ?? "levels unavailable",
            });
        }

        var muted = new List<string>();
        var reduced = new List<string>();
        foreach (var endpoint in Endpoints.All)
        {
            // An endpoint whose level could not be read is left out of both lists rather than
            // being counted as muted or as fine.
            var level = levels.For(endpoint);
            if (level is null)
            {
                continue;
            }

            // Silence is checked before reduction, so an endpoint appears in at most one list.
            if (level.IsSilent)
            {
                muted.Add(endpoint);
            }
            else if (level.IsReduced)
            {
                // The label includes the percentage, for example "Speaker (40%)".
                reduced.Add($"{endpoint} ({level.Percent}%)");
            }
        }

        var technical = levels.Describe();
        // Mutes outrank reductions. When both exist, only the muted endpoints are named.
        if (muted.Count > 0)
        {
            // FAIL even when a mute is deliberate: the finding reports the
            // silence it can prove rather than the cause.
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Fail,
                Reason = DoctorReason.LevelsMuted,
                Args = new[] { string.Join(", ", muted) },
                Technical = technical,
            });
        }

        if (reduced.Count > 0)
        {
            return Task.FromResult(new DoctorFinding
            {
                CheckId = Id,
                Status = DoctorStatus.Warn,
                Reason = DoctorReason.LevelsReduced,
                Args = new[] { string.Join(", ", reduced) },
                Technical = technical,
            });
        }

        return Task.FromResult(new DoctorFinding
        {
            CheckId = Id,
            Status = DoctorStatus.Pass,
            Reason = DoctorReason.LevelsOk,
            Technical = technical,
        });
    }
}
