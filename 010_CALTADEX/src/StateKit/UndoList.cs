using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CALTADEX.StateKit {
	/// <summary>
	/// A list that stores the full state of the object, at every mutation step, storing it 
	/// </summary>
	/// <typeparam name="T"> The type of the object being snapshot or mutated </typeparam>
	public class UndoList<T> : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Add a snapshot of the current state of whatever object is being snapshot at this point.
		/// </summary>
		/// <param name="snapshot">The object of the value</param>
		public void Push(T snapshot) {
			// A default snapshot is never kept in the past, so the first push after construction
			// or Clear leaves nothing to undo.
			if (!EqualityComparer<T>.Default.Equals(Present, default)) past.Add(Present);
			Present = snapshot;
			// Any new snapshot drops the redo branch; a redo after a fresh push would otherwise
			// jump to an unrelated state.
			future.Clear();
			NotifyProps();
		}

		/// <summary>
		/// Only CanUndo and CanRedo are announced; Present changes raise no notification of their
		/// own.
		/// </summary>
		private void NotifyProps() {
			this.PropertyChanged?.Invoke(this, new(nameof(CanUndo)));
			this.PropertyChanged?.Invoke(this, new(nameof(CanRedo)));
		}

		/// <summary>
		/// Whether the current object state can take snapshots earlier than this one.
		/// </summary>
		public bool CanUndo => past.Count > 0;

		/// <summary>
		/// Whether the current object state can take snapshots newer than this one. 
		/// </summary>
		public bool CanRedo => future.Count > 0;

		// The current object state, 
		public T Present { get; private set; }

		private readonly List<T> past = new List<T>();
		private readonly List<T> future = new List<T>();


		/// <summary>
		/// Travel back in time by 1 snapshot. 
		/// </summary>
		/// <returns>The now snapshot point.</returns>
		public T Undo() {
			// Future is ordered nearest-first, so the undone state goes to index 0 and Redo takes
			// it back from there.
			future.Insert(0, Present);
			// Requires CanUndo; with an empty past, Last throws and Present has already been
			// pushed into future.
			Present = past.Last();
			past.RemoveAt(past.Count - 1);
			NotifyProps();
			return Present;
		}

		/// <summary>
		/// Travel forward in time by 1 snapshot. 
		/// </summary>
		/// <returns>The now snapshot point.</returns>
		public T Redo() {
			// Requires CanRedo; with an empty future, First throws after Present was already added
			// to past.
			past.Add(Present);
			Present = future.First();
			future.RemoveAt(0);
			NotifyProps();
			return Present;
		}

		/// <summary>
		/// Empty the Undo list so that it contains the present state as a single state.
		/// </summary>
		public void Clear() {
			past.Clear();
			// Present becomes default, so CanUndo stays false until two more pushes.
			Present = default;
			future.Clear();
			NotifyProps();
		}


	}
}
