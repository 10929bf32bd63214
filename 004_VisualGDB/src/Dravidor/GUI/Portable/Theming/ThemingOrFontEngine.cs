using System;
using System.Collections.Generic;
using System.Threading;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// The common part of the theming and font engines: a registry of themable objects by their
	/// path (e.g. "Common Colors\Editor") and the reflectable chunks handed out under a path.
	/// </summary>
	public abstract class ThemingOrFontEngine
	{
		private readonly Dictionary<string, object> _ThemableObjects = new Dictionary<string, object>();
		private int _CommonColorGeneration;

		/// <summary>
		/// Grows with each themable object registered, so that cached brushes can be told apart
		/// from the current ones.
		/// </summary>
		public int CommonColorGeneration => _CommonColorGeneration;

		/// <summary>
		/// A later object under the same path replaces the earlier one.
		/// </summary>
		public void DoRegisterForThemableObject(string path, object themableObject)
		{
			if (path == null)
				throw new ArgumentNullException(nameof(path));
			lock (_ThemableObjects)
				_ThemableObjects[path] = themableObject ?? throw new ArgumentNullException(nameof(themableObject));
			Interlocked.Increment(ref _CommonColorGeneration);
		}

		protected abstract ChunkState WrapReflectableChunk<TChunk>(TChunk chunk) where TChunk : class;

		protected abstract TChunk CreateNewChunk<TChunk>() where TChunk : class, new();

		/// <summary>
		/// Hands out the chunk registered under the path: the explicit chunk if one is given, else
		/// one made by CreateNewChunk when it is first read.
		/// </summary>
		protected IWritableValueSource<TChunk> DoProvideReflectableChunk<TChunk>(string pathFromRoot, TChunk explicitChunk) where TChunk : class, new()
		{
			var source = new ReflectableChunkSource<TChunk>(this, explicitChunk);
			DoRegisterForThemableObject(pathFromRoot, source);
			return source;
		}

		private class ReflectableChunkSource<TChunk> : IWritableValueSource<TChunk> where TChunk : class, new()
		{
			private readonly ThemingOrFontEngine _Engine;
			private readonly TChunk _ExplicitChunk;
			private TChunk _Chunk;
			private ChunkState _State;
			private int _Version;

			public event ArgsEventHandler<IValueSource<TChunk>, ValueChangedEventArgs<TChunk>> Changed;

			public ReflectableChunkSource(ThemingOrFontEngine engine, TChunk explicitChunk)
			{
				_Engine = engine;
				_ExplicitChunk = explicitChunk;
			}

			public TChunk Current
			{
				get
				{
					if (_Chunk == null)
					{
						_Chunk = _ExplicitChunk ?? _Engine.CreateNewChunk<TChunk>();
						_State = _Engine.WrapReflectableChunk(_Chunk);
					}
					return _Chunk;
				}
			}

			public int Version => _Version;

			/// <summary>
			/// The chunk for changing; call Refresh when done so that readers see the change.
			/// </summary>
			public TChunk Fetch() => Current;

			/// <summary>
			/// Drops a computed chunk, so that the next read makes a new one (an explicit chunk
			/// stays), and tells the readers.
			/// </summary>
			public void Reset()
			{
				if (_ExplicitChunk == null)
				{
					_Chunk = null;
					_State = null;
				}
				RaiseChanged();
			}

			public void Refresh() => RaiseChanged();

			private void RaiseChanged()
			{
				_Version++;
				Changed?.Invoke(this, new ValueChangedEventArgs<TChunk>(Current, _Version));
			}
		}
	}
}
