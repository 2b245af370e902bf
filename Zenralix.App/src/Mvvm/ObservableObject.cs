using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zenralix.App.Mvvm;

/// <summary>
/// The base of every view model: raises <see cref="PropertyChanged"/> so bindings re-read what
/// changed. Computed properties have no setter of their own, so their owners raise them by name.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises its change; returns false, raising nothing, when it is
    /// equal to what was there, so callers can re-raise the properties derived from it only on a
    /// real change.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name ?? string.Empty);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseAll(params string[] names)
    {
        foreach (var name in names)
        {
            Raise(name);
        }
    }
}
