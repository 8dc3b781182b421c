/*
 * Generic reducer store plus an undo history. Store replaces its state with Reducer(State, action)
 * on each Dispatch and then calls Listener. UndoList keeps past and future snapshots around
 * Present and raises change events for CanUndo and CanRedo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CALTADEX.StateKit;

public class Store<TState, TAction>
{
  private bool dispatching;
  public Func<TState, TAction, TState> Reducer { get; init; }
  public Action<TState> Listener { get; init; }

  // state between dispatches
  public TState State { get; private set; }

  public Store(TState initialState, Func<TState, TAction, TState> reducer, Action<TState> listener)
  {
    State = initialState;
    Reducer = reducer;
    Listener = listener;
  }

  public void Dispatch(TAction action)
  {
    // A dispatch from inside the reducer throws. The flag is cleared before Listener runs, so a
    // listener may dispatch again.
    if (dispatching)
    {
      throw new NotSupportedException("Do not dispatch while reducing");
    }
    try
    {
      dispatching = true;
      State = Reducer(State, action);
    }
    finally
    {
      // If Reducer throws, the flag is still reset, State keeps its old value and Listener is not
      // called.
      dispatching = false;
    }
    Listener(State);
  }

  /// <summary>
  /// Skips the reducer, but the listener still runs.
  /// </summary>
  public void ReplaceState(TState state)
  {
    State = state;
    Listener(State);
  }
}


public class UndoList<T> : INotifyPropertyChanged
{
  readonly List<T> past = new();
  readonly List<T> future = new();

  public event PropertyChangedEventHandler PropertyChanged;

  public void Push(T snapshot)
  {
    // A default Present, as after construction or Clear, is not recorded, so the first Push leaves
    // nothing to undo.
    if (!EqualityComparer<T>.Default.Equals(Present, default(T)))
      past.Add(Present);
    Present = snapshot;
    future.Clear();
    NotifyProps();
  }

  void NotifyProps()
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanUndo"));
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanRedo"));
  }

  public bool CanUndo => past.Count > 0;
  public bool CanRedo => future.Count > 0;
  public T Present { get; private set; }

  /// <summary>
  /// Last throws on an empty past, so callers check CanUndo first; Redo needs CanRedo the same way.
  /// </summary>
  public T Undo()
  {
    future.Insert(0, Present);
    Present = past.Last();
    past.RemoveAt(past.Count - 1);
    NotifyProps();
    return Present;
  }

  public T Redo()
  {
    past.Add(Present);
    Present = future.First();
    future.RemoveAt(0);
    NotifyProps();
    return Present;
  }

  public void Clear()
  {
    past.Clear();
    Present = default(T);
    future.Clear();
    NotifyProps();
  }
}
