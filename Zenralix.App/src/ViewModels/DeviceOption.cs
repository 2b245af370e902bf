using Zenralix.App.Localization;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>One audio device as the device combo boxes show it: name plus whether it is the machine's default.</summary>
public sealed record DeviceOption(string Id, string Label)
{
    /// <summary>
    /// Returning Label is what lets a combo box show the marked name rather than the record text.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// The suffix is added to the label only and the Id stays as it was, so selection by Id is
    /// unaffected.
    /// </summary>
    public static DeviceOption From(AudioDevice device) => new(
        device.Id,
        device.IsDefault ? Loc.Format("DeviceDefaultSuffix", device.Name) : device.Name);
}
