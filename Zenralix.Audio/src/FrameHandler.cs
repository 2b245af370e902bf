using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// Receives one captured frame. A delegate of its own because <see cref="CapturedFrame"/> is a
/// ref struct, which the generic Action cannot carry.
/// </summary>
public delegate void FrameHandler(Direction direction, CapturedFrame frame);
