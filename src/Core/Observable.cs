/*
 * Base class of the bindable rows: Set stores a new value and raises PropertyChanged under the
 * caller's member name, and Raise with no name refreshes every binding of the row.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Metla.Core;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Пустое имя обновляет все привязки строки.</summary>
    protected void Raise(string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Возвращает false, если значение не изменилось.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
