namespace LedProjekt.App.ViewModels;

/// <summary>Bounded append-only buffer: keeps the newest <see cref="Capacity"/> values.</summary>
public sealed class RollingBuffer : System.Collections.ObjectModel.ObservableCollection<double>
{
    public int Capacity { get; }

    public RollingBuffer(int capacity)
    {
        // The minimum capacity is 2.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        Capacity = capacity;
    }

    public void Append(double v)
    {
        // A loop rather than a single removal keeps the count at Capacity even if items were added
        // through the base Add or Insert.
        while (Count >= Capacity)
            RemoveAt(0);
        Add(v);
    }
}
