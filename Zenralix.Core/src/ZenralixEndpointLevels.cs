using System.Globalization;
using System.Text;

namespace Zenralix.Core;

/// <summary>
/// Read-backs of the four Zenralix endpoints. Every field is independently optional: a null here
/// means "we have no reading for this endpoint", never "this endpoint is at zero". Consumers must
/// treat null as unknown, not silent.
/// </summary>
public sealed record ZenralixEndpointLevels
{
    /// <summary>Reading of the <see cref="Endpoints.MeetingSpeaker"/> device.</summary>
    public EndpointLevel? MeetingSpeaker { get; init; }

    /// <summary>Reading of the <see cref="Endpoints.SpeakerReturn"/> device.</summary>
    public EndpointLevel? SpeakerReturn { get; init; }

    /// <summary>Reading of the <see cref="Endpoints.MicFeed"/> capture device.</summary>
    public EndpointLevel? MicFeed { get; init; }

    /// <summary>Reading of the <see cref="Endpoints.MeetingMic"/> device, the microphone the call transmits.</summary>
    public EndpointLevel? MeetingMic { get; init; }

    /// <summary>The reading for an endpoint given by its <see cref="Endpoints"/> name; null for an unknown name or an unread endpoint.</summary>
    public EndpointLevel? For(string name) => name switch
    {
        Endpoints.MeetingSpeaker => this.MeetingSpeaker,
        Endpoints.SpeakerReturn => this.SpeakerReturn,
        Endpoints.MicFeed => this.MicFeed,
        Endpoints.MeetingMic => this.MeetingMic,
        _ => null,
    };

    /// <summary>
    /// Which outbound endpoint is silent, checked in order <see cref="MicFeed"/> then
    /// <see cref="MeetingMic"/>; null when neither reading is known to be silent.
    /// </summary>
    public string? OutboundClosedBy =>
        this.MicFeed is { IsSilent: true } ? Endpoints.MicFeed :
        this.MeetingMic is { IsSilent: true } ? Endpoints.MeetingMic : null;

    /// <summary>The inbound counterpart: which inbound endpoint is silent, if any.</summary>
    public string? InboundClosedBy =>
        this.MeetingSpeaker is { IsSilent: true } ? Endpoints.MeetingSpeaker :
        this.SpeakerReturn is { IsSilent: true } ? Endpoints.SpeakerReturn : null;

    /// <summary>True when no endpoint has a reading at all.</summary>
    public bool NoneRead =>
        this.MeetingSpeaker is null && this.SpeakerReturn is null &&
        this.MicFeed is null && this.MeetingMic is null;

    /// <summary>One compact line for the diagnostics log — percentage and dB per endpoint, <c>unread</c> where there is no reading.</summary>
    public string Describe()
    {
        // The order of the four appends fixes the field order of the log line, so lines from
        // different runs line up column for column.
        StringBuilder line = new();
        Append(line, nameof(MeetingSpeaker), this.MeetingSpeaker);
        Append(line, nameof(SpeakerReturn), this.SpeakerReturn);
        Append(line, nameof(MicFeed), this.MicFeed);
        Append(line, nameof(MeetingMic), this.MeetingMic);
        return line.ToString();
    }

    /// <summary>
    /// Whether two snapshots differ in something worth re-announcing: a silence or mute flip, a move
    /// of 5 points or more, or a reading that appeared or went missing.
    /// </summary>
    public bool DiffersMateriallyFrom(ZenralixEndpointLevels other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Material(this.MeetingSpeaker, other.MeetingSpeaker) ||
               Material(this.SpeakerReturn, other.SpeakerReturn) ||
               Material(this.MicFeed, other.MicFeed) ||
               Material(this.MeetingMic, other.MeetingMic);
    }

    /// <summary>
    /// A reading that appears or disappears counts as material on its own. Two nulls are not
    /// material, since there is nothing to compare.
    /// </summary>
    private static bool Material(EndpointLevel? a, EndpointLevel? b) =>
        a is null || b is null
            ? a is null != (b is null)
            : a.IsSilent != b.IsSilent || a.Muted != b.Muted || Math.Abs(a.Percent - b.Percent) >= 5;

    private static void Append(StringBuilder line, string name, EndpointLevel? level)
    {
        // The separator goes before every field except the first, so the line has no leading or
        // trailing space.
        if (line.Length > 0)
        {
            line.Append(' ');
        }

        line.Append(name).Append('=');
        if (level is null)
        {
            line.Append("unread");
            return;
        }

        // Invariant culture keeps the decimal point a dot in every locale, so a reading renders as
        // e.g. "37%/-12.4dB".
        line.Append(CultureInfo.InvariantCulture, $"{level.Percent}%/{level.Decibels:F1}dB");
        if (level.Muted)
        {
            line.Append(" muted");
        }
    }
}
