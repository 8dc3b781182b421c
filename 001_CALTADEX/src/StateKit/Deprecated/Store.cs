using System;

namespace CALTADEX.StateKit.Deprecated;



/// <summary>
/// Untyped action: an event name plus an optional payload of any type.
/// </summary>
public sealed class StoreAction
{
  public StoreAction() { }
  public string eventName { get; set; }
  public object payload { get; set; }

  public static StoreAction m(string e, object p = null) => new StoreAction { eventName = e, payload = p };
}


/// <summary>
/// implements a store which holds the application state
/// note that all actions will dispatch through the reducer. Any handling the application
/// does needs to happen in the reducer, including any uber sensitive "write out the user's data"
/// stuff.
/// </summary>
public class Store<TState, TAction> where TState : IState<TState>
{
  public Action<TState> listener { get; set; }

  public TState state { get; set; }
  public Func<TAction, TState, TState> reducer { get; set; }

  bool _dispatching;

  /// <summary>
  /// currently, if you dispatch before the state resulting from your previous dispatch
  /// has been calculated, we throw an exception. This could potentially cause a problem
  /// if a drag generates many dispatches, but hopefully they're sparse enough to allow for
  /// enough sampling of the underlying calculation. If not, we can store them up and then
  /// run them all once the previous calculation finishes.
  /// </summary>
  public TState dispatch(TAction action)
  {
    if (_dispatching)
    {
      throw new NotSupportedException("cannot dispatch events inside reducer");
    }
    try
    {
      _dispatching = true;
      // Arguments go action first, the reverse of the newer store's reducer signature.
      state = reducer(action, state.dup());
    }
    finally
    {
      _dispatching = false;
    }
    // Listener is optional here; a null listener just skips notification.
    listener?.Invoke(state);
    return state;
  }
}
