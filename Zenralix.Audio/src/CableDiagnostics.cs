// CableDiagnostics.Read at the end of this file is a STAND-IN: the cable driver's diagnostic
// interface is not in this code base, so every read reports no driver device (README, Stand-ins).
namespace Zenralix.Audio;

public readonly record struct CableEndState(uint SamplesPerSecond, uint Channels, uint BitsPerSample, bool IsFloat, bool Attached);

public sealed class CableDiagSnapshot(uint bytesPerSecond, CableState[] cables)
{
    public uint BytesPerSecond { get; } = bytesPerSecond;
    public IReadOnlyList<CableState> Cables { get; } = cables;
}

public sealed record CableDiagResult
{
    private const uint AppLayoutVersion = 3;

    public CableDiagSnapshot? Snapshot { get; init; }
    public CableDiagFailure Failure { get; init; }
    public int Win32Error { get; init; }
    public uint DriverLayout { get; init; }
    public int Returned { get; init; }
    public string? Node { get; init; }
    public int Nodes { get; init; }
    public int LookupError { get; init; }

    public string Source
    {
        get
        {
            // A nonzero lookup error takes the place of the node count, so the text holds one or
            // the other, never both.
            return LookupError != 0
                ? FormattableString.Invariant($"node={Node ?? "none"} lookup=cr{LookupError}")
                : FormattableString.Invariant($"node={Node ?? "none"} nodes={Nodes}");
        }
    }

    public string Describe()
    {
        var snapshot = Snapshot;
        if (snapshot is not null)
        {
            // A present snapshot wins over any failure fields; those are not printed once a read
            // succeeded.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"cable diag read: cables={snapshot.Cables.Count} {Source}");
        }

        var text = new System.Text.StringBuilder("cable diag unavailable: ").Append(Token(Failure));
        if (Win32Error != 0)
        {
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $" win32={Win32Error}");
        }

        // A nonzero driver layout is printed next to the layout this app expects (3), so a
        // mismatch shows both numbers side by side.
        if (DriverLayout != 0)
        {
            text.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" driver_layout={DriverLayout} app_layout={AppLayoutVersion}");
        }

        // The returned count is only shown for a read failure without a Win32 error, since a Win32
        // code already explains the failure.
        if (Failure == CableDiagFailure.ReadFailed && Win32Error == 0)
        {
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $" returned={Returned}");
        }

        return text.Append(' ').Append(Source).ToString();
    }

    /// <summary>
    /// Maps each failure to a fixed lowercase token; any value outside the listed cases, including
    /// one added to the enum later, becomes "unknown" rather than throwing.
    /// </summary>
    private static string Token(CableDiagFailure failure)
    {
        return failure switch
        {
            CableDiagFailure.None => "none",
            CableDiagFailure.NoDevice => "no_device",
            CableDiagFailure.OpenFailed => "open_failed",
            CableDiagFailure.NotSupported => "not_supported",
            CableDiagFailure.ReadFailed => "read_failed",
            CableDiagFailure.DriverOlder => "driver_older",
            CableDiagFailure.DriverNewer => "driver_newer",
            _ => "unknown",
        };
    }
}

/// <summary>
/// Reads the cable driver's diagnostics. Stand-in reader: the driver's diagnostic interface (its
/// device interface and control code) is not part of this code base, so no driver node can be
/// looked up and every read reports <see cref="CableDiagFailure.NoDevice"/>, the answer its callers
/// already give for a machine without the driver.
/// </summary>
public static class CableDiagnostics
{
    public static CableDiagResult Read() => new() { Failure = CableDiagFailure.NoDevice };
}
