using System.ComponentModel;

namespace IxdaZo.ViewModels;

/// <summary>The smallest INotifyPropertyChanged a binding needs.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores <paramref name="value"/> and raises only when it differs.</summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null!)
    {
        // Uses the type's default equality: a record compares by value, a class by reference
        // unless it overrides Equals.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Raises unconditionally, for computed properties with no field to compare.
    /// </summary>
    protected void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
