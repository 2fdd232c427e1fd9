/*
 * Base for objects that tell bindings when a property changes. Set assigns and raises only when
 * the value differs, and returns whether it did so callers can raise dependent properties.
 * RaiseAll sends a null name, which means every property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DICOMView;

internal abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseAll()
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
