/*
 * Lets DoctorRunner read audio devices from an injected source instead of the default enumerator.
 */
using Zenralix.Core;

namespace Zenralix.Platform;


public interface IAudioEndpointEnumerator
{
    IReadOnlyList<AudioDevice> Enumerate();
}
