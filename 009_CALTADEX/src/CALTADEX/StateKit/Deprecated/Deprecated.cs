/*
 * An older store: StoreAction names an event with an optional payload, and Store runs its reducer
 * on each dispatch, then calls the listener with the new state.
 */
namespace CALTADEX.StateKit.Deprecated;

public sealed class StoreAction
{
    public string? eventName { get; set; }
    public object? payload { get; set; }

    public static StoreAction Create(String e, object? p = null) => new() { eventName = e, payload = p };
}

public class Store<TState, TAction> where TState : IState<TState>
{
    public Action<TState>? listener { get; set; }
    public TState? state { get; set; }
    public Func<TAction, TState?, TState?>? reducer { get; set; }

    bool _dispatching = false;

    public Store()
    {

    }

    /// <summary>
    /// The reducer gets state.dup(), not state itself. The flag is cleared in finally before the
    /// listener runs, so the listener may dispatch but the reducer may not.
    /// </summary>
    public TState? dispatch(TAction action)
    {
        if (_dispatching) throw new NotSupportedException("cannot dispatch events inside reducer");

        try
        {
            _dispatching = true;
            state = reducer!(action, state.dup());
        }
        finally
        {
            _dispatching = false;
        }

        listener?.Invoke(state);
        return state;
    }
}
