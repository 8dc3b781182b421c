/*
 * Holds a state and a reducer. `dispatch` replaces the state with the reducer's result for
 * `state.dup()`, then calls the listener.
 */
using System;

namespace CALTADEX.StateKit.Deprecated
{

	public class Store<TState, TAction> where TState : IState<TState>
	{

		private bool _dispatching = false;

		public Action<TState> listener { get; set; } = null;
		public TState state { get; set; }
		public Func<TAction, TState, TState> reducer { get; set; } = null;
		public TState dispatch(TAction action)
		{
			// A flag blocks a dispatch from inside the reducer, and `finally` clears it even if
			// the reducer throws.
			if (_dispatching) throw new NotSupportedException("cannot dispatch events inside reducer");
			try
			{
				_dispatching = true;

				state = reducer(action, state.dup());
			}
			finally { _dispatching = false; }
			// The listener runs after the flag is cleared, so it may dispatch again.
			listener?.Invoke(state);
			return state;
		}

	}
}
