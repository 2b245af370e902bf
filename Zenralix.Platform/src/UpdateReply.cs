namespace Zenralix.Platform;

/// <summary>
/// What the service says about an install attempt.
/// </summary>
public sealed record UpdateReply
{
    /// <summary>
    /// Capped at 4 KiB, so nothing passed up can produce anything larger than
    /// one small frame.
    /// </summary>
    public const int MaxBytes = 4096;

    public required UpdatePhase Phase { get; init; }

    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Whether the accepted update carries the driver.
    /// </summary>
    public bool CarriesDriver { get; init; }

    /// <summary>
    /// The installer's own words, <b>or the refusal reason</b>.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// The protocol is always written as 1 to match the check in Parse, and the phase goes out by
    /// its enum name, so every name sent must also appear in PhaseNamed or the receiver drops the
    /// reply.
    /// </summary>
    public string ToJson() => new System.Text.Json.Nodes.JsonObject
    {
        ["protocol"] = 1,
        ["phase"] = Phase.ToString(),
        ["version"] = Version,
        ["carriesDriver"] = CarriesDriver,
        ["reason"] = Reason,
    }.ToJsonString();

    /// <summary>
    /// A failed reply carrying the service's own explanation.
    /// </summary>
    public static UpdateReply Refused(string reason) => new()
    {
        Phase = UpdatePhase.Failed,
        Reason = reason,
    };

    public static UpdateReply Accepted(string version, bool carriesDriver) => new()
    {
        Phase = UpdatePhase.WaitingForApp,
        Version = version,
        CarriesDriver = carriesDriver,
        Reason = "accepted",
    };

    /// <summary>
    /// Only WaitingForApp counts as acceptance; Accepted is the factory that produces it, while
    /// Refused always yields Failed.
    /// </summary>
    public bool IsAcceptance =>
        Phase == UpdatePhase.WaitingForApp;

    public static UpdateReply? Parse(string json)
    {
        try
        {
            // A root that is valid JSON but not an object, such as an array, throws
            // InvalidOperationException here and is caught below.
            var node = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject();
            // A missing or different protocol number rejects the whole reply rather than guessing
            // at its shape.
            if (node is null || node["protocol"]?.GetValue<int>() != 1)
            {
                return null;
            }

            // An unknown or missing phase rejects the reply too, since Phase is required and has
            // no safe default.
            if (node["phase"]?.GetValue<string>() is not { } phase
                || PhaseNamed(phase) is not { } parsed)
            {
                return null;
            }

            // Absent optional fields fall back to empty strings and false, so a reply without a
            // reason parses with an empty Reason.
            return new UpdateReply
            {
                Phase = parsed,
                Version = node["version"]?.GetValue<string>() ?? string.Empty,
                CarriesDriver = node["carriesDriver"]?.GetValue<bool>() ?? false,
                Reason = node["reason"]?.GetValue<string>() ?? string.Empty,
            };
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException
                  or FormatException
                  or InvalidOperationException
                  or NotSupportedException)
        {
            // Wrongly typed fields, such as a protocol sent as a string, end up here and give null
            // instead of throwing to the caller.
            return null;
        }
    }

    /// <summary>
    /// Written out as an explicit switch rather than
    /// <c>System.Enum.TryParse</c>: an explicit table is immune to the enum
    /// gaining a member that was never meant to travel here.
    /// </summary>
    private static UpdatePhase? PhaseNamed(string name) => name switch
    {
        "Idle" => UpdatePhase.Idle,
        "Checking" => UpdatePhase.Checking,
        "WaitingForApp" => UpdatePhase.WaitingForApp,
        "Downloading" => UpdatePhase.Downloading,
        "Verifying" => UpdatePhase.Verifying,
        "InstallingApp" => UpdatePhase.InstallingApp,
        "InstallingDriver" => UpdatePhase.InstallingDriver,
        "PendingRestart" => UpdatePhase.PendingRestart,
        "Succeeded" => UpdatePhase.Succeeded,
        "Failed" => UpdatePhase.Failed,
        _ => null,
    };

    /// <summary>
    /// Length-prefixed UTF-8.
    /// </summary>
    public static byte[] Frame(string text)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes(text);
        // The first 4 bytes hold the body length.
        byte[] framed = new byte[4 + body.Length];
        // The prefix counts UTF-8 bytes, not characters, in the machine's byte order. For "é", it
        // is 2 and the frame is 6 bytes.
        BitConverter.TryWriteBytes(framed.AsSpan(0, 4), body.Length);
        body.CopyTo(framed.AsSpan(4));
        return framed;
    }

    /// <summary>
    /// Reads one frame as <see cref="Frame"/> writes it. Null when the other end closed before a
    /// frame began; a length outside 0..<see cref="MaxBytes"/> is refused before anything is read.
    /// </summary>
    public static async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var prefix = new byte[4];
        var got = await stream.ReadAtLeastAsync(prefix, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < 4) throw new EndOfStreamException("The frame ended inside its length.");
        var length = BitConverter.ToInt32(prefix);
        if (length is < 0 or > MaxBytes) throw new InvalidDataException($"A frame of {length} bytes is out of bounds.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(body);
    }
}
