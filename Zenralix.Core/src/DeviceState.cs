using System;
using System.Collections.Generic;

namespace Zenralix.Core;

/// <summary>
/// One playback or recording device as enumerated from the OS.
/// </summary>
public sealed record AudioDevice
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required bool IsCapture { get; init; }
    public bool IsDefault { get; init; }
    /// <summary>True if this is the OS "default device" for its console role.</summary>
    public bool IsConsoleDefault { get; init; }
    /// <summary>Classified as a Zenralix endpoint (driver name match or KSNODETYPE GUID match).</summary>
    public bool IsZenralixEndpoint { get; init; }
    /// <summary>False for disabled, not-present, or unplugged endpoints. Defaults true so call sites that don't track this keep working.</summary>
    public bool IsUsable { get; init; } = true;
}

public sealed record DeviceRoles
{
    /// <summary>
    /// Null means no device is configured for that role, which can lead to a fallback entry with a
    /// null MissingName.
    /// </summary>
    public string? AgentMicId { get; init; }
    public string? AgentHeadsetId { get; init; }
}

/// <summary>
/// One fallback decision Core made at a probe point because the configured device was missing.
/// Exposed via <see cref="DeviceState.Fallbacks"/> so the UI can surface a warning.
/// </summary>
public sealed record FallbackApplied
{
    /// <summary>Which role triggered the fallback: "Mic" or "Headset".</summary>
    public required string Role { get; init; }
    /// <summary>Device name Core wanted but couldn't find; null when a filter-derived device was used without an explicit preferred name.</summary>
    public string? MissingName { get; init; }
    /// <summary>Device name Core actually applied; null when every fallback candidate was also missing.</summary>
    public string? AppliedName { get; init; }
    /// <summary>
    /// Time of the fallback decision, so the UI can order or age warnings.
    /// </summary>
    public required DateTimeOffset At { get; init; }
}

public sealed record DeviceState
{
    /// <summary>
    /// Empty lists rather than null let consumers enumerate a default state without checks.
    /// </summary>
    public IReadOnlyList<AudioDevice> Captures { get; init; } = Array.Empty<AudioDevice>();
    public IReadOnlyList<AudioDevice> Renders { get; init; } = Array.Empty<AudioDevice>();
    /// <summary>
    /// Defaults to an instance with both roles null, never null itself.
    /// </summary>
    public DeviceRoles Roles { get; init; } = new();
    /// <summary>
    /// One entry per fallback decision; empty means every configured device was found.
    /// </summary>
    public IReadOnlyList<FallbackApplied> Fallbacks { get; init; } = Array.Empty<FallbackApplied>();

    /// <summary>Whether Core can currently control Windows render AEC reference. False when RDP or another restricted session blocks the path.</summary>
    public bool AecReferenceControllable { get; init; }
    /// <summary>
    /// Raw HRESULT from the last AEC reference attempt; meaningful alongside
    /// AecReferenceControllable, zero on a default state.
    /// </summary>
    public int AecReferenceHr { get; init; }

    /// <summary>True when Core is running inside a Remote Desktop session. Consumer can surface a warning.</summary>
    public bool IsRemoteSession { get; init; }
}
