namespace Zenralix.Audio;

/// <summary>
/// What the pipeline's repair loop reads and drives: which legs are live on which endpoints, a
/// leg's thread faulting, and the real-time and echo-cancellation facts it reports.
/// </summary>
public interface ISupervisedGraph : IAudioHost
{
    /// <summary>Raised on the leg's own thread when its engine fails after it opened.</summary>
    event Action<AudioLeg, Exception>? StreamFaulted;

    AudioLeg OpenLegs { get; }
    GraphEndpoints OpenEndpoints { get; }
    bool SpeakerReturnIsRaw { get; }
    bool AllThreadsRealTime { get; }
    bool AecReferenceApplied { get; }

    /// <summary>One line per open leg with the format it negotiated, for the event log.</summary>
    string DescribeOpenLegs();
}
