/*
 * Keeps a present snapshot with lists of earlier and later ones for undo and redo, and notifies on
 * CanUndo and CanRedo.
 */
using System.ComponentModel;

namespace CALTADEX.StateKit;

public class UndoList<T> : INotifyPropertyChanged
{
    public bool CanUndo => past.Count > 0;
    public bool CanRedo => future.Count > 0;
    public T? Present { get; private set; }

    readonly List<T> past = new();
    readonly List<T> future = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Push(T snapshot)
    {
        // A default Present, as after construction or Clear, is not kept as history; Push a, b, c
        // leaves past [a, b] and present c.
        if (!EqualityComparer<T>.Default.Equals(Present, default)) past.Add(Present!);
        Present = snapshot;
        future.Clear();
        NotifyProps();
    }

    private void NotifyProps()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
    }

    /// <summary>
    /// Requires CanUndo, since past.Last() throws on an empty list; from past [a, b] and present c,
    /// Undo gives present b, past [a] and future [c].
    /// </summary>
    public T Undo()
    {
        future.Insert(0, Present!);
        Present = past.Last();
        past.RemoveAt(past.Count - 1);
        NotifyProps();
        return Present;
    }

    /// <summary>
    /// Requires CanRedo; future is taken from the front, so redos replay undos in reverse order.
    /// </summary>
    public T Redo()
    {
        past.Add(Present!);
        Present = future.First();
        future.RemoveAt(0);
        NotifyProps();
        return Present;
    }

    public void Clear()
    {
        past.Clear();
        Present = default;
        future.Clear();
        NotifyProps();
    }
}
