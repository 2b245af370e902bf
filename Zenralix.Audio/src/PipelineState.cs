namespace Zenralix.Audio;

/// <summary>What the audio pipeline is doing, as <see cref="PipelineStatus"/> reports it.</summary>
public enum PipelineState
{
    /// <summary>No leg is open, and none is wanted.</summary>
    Stopped,

    /// <summary>The legs are being opened for the first time.</summary>
    Starting,

    /// <summary>All four legs are live.</summary>
    Running,

    /// <summary>Running with a leg closed or on a substitute device.</summary>
    Degraded,

    /// <summary>A lost leg is being reopened.</summary>
    Rebuilding,

    /// <summary>The graph could not be opened or repaired.</summary>
    Failed,
}
