/*
 * Base for view models. Set stores a new value and raises PropertyChanged for the caller's name
 * only when the value differs, returning whether it changed.
 */
namespace Zalvinia.Desktop.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }
}
