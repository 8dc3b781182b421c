/*
 * Holds one state value that changes only through Dispatch, which runs the reducer on the state
 * and action, or through ReplaceState; either way the listener then gets the new state.
 */
namespace CALTADEX.StateKit;

public class Store<TState, TAction>
{
    public Func<TState, TAction, TState> Reducer { get; init; }
    public Action<TState> Listener { get; init; }

    public Store(TState initialState, Func<TState, TAction, TState> reducer, Action<TState> listener)
    {
        State = initialState;
        Reducer = reducer;
        Listener = listener;
    }

    bool dispatching = false;

    public TState State { get; private set; }

    public void Dispatch(TAction action)
    {
        // This blocks re-entry from the reducer; the listener runs after the flag resets, so it
        // may dispatch.
        if (dispatching) throw new NotSupportedException("Do not dispatch while reducing");

        try
        {
            dispatching = true;
            State = Reducer(State, action);
        }
        finally
        {
            dispatching = false;
        }

        Listener(State);
    }

    public void ReplaceState(TState state)
    {
        State = state;
        Listener(State);
    }
}
