using System;
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The signatures shown while the arguments of a call are typed, with the one shown now. Up and
	/// Down in the editor rotate through them; the session ends with Abort.
	/// </summary>
	public class ArgumentHintSession : ObservableBase
	{
		readonly IReadOnlyList<object> _Signatures;
		int _CurrentIndex;

		public ArgumentHintSession(IReadOnlyList<object> signatures)
		{
			_Signatures = signatures ?? Array.Empty<object>();
		}

		public object CurrentSignature => _CurrentIndex < _Signatures.Count ? _Signatures[_CurrentIndex] : null;

		public bool IsAborted { get; private set; }

		public event EventHandler Dismissed;

		/// <summary>
		/// Moves by delta, wrapping around at either end. False (nothing moved) with fewer than two
		/// signatures or after Abort.
		/// </summary>
		public bool RotateCurrentSignature(int delta)
		{
			int count = _Signatures.Count;
			if (count < 2 || IsAborted)
				return false;
			_CurrentIndex = ((_CurrentIndex + delta) % count + count) % count;
			OnPropertyChanged(nameof(CurrentSignature));
			return true;
		}

		public void Abort()
		{
			if (IsAborted)
				return;
			IsAborted = true;
			Dismissed?.Invoke(this, EventArgs.Empty);
		}
	}
}
