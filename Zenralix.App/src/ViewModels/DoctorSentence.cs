using System.Collections.Generic;

namespace Zenralix.App.ViewModels;

/// <summary>The sentence a Doctor row says: a resource key and its arguments.</summary>
public readonly record struct DoctorSentence(string Key, IReadOnlyList<string> Args);
