using System;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// A chunk (a plain object whose public fields hold settings or theme values) together with
	/// where it stands: the state it belongs to, how it is handled and its name there.
	/// </summary>
	public class ChunkState
	{
		[Flags]
		public enum ChunkOptions
		{
			None = 0,
		}

		public readonly object Chunk;
		/// <summary>
		/// The state of the chunk that holds this one; null for a top-level chunk.
		/// </summary>
		public readonly ChunkState Parent;
		public readonly ChunkOptions Options;
		/// <summary>
		/// The name of the chunk inside its parent; null for a top-level chunk.
		/// </summary>
		public readonly string Name;

		public ChunkState(object chunk, ChunkState parent, ChunkOptions options, string name)
		{
			Chunk = chunk;
			Parent = parent;
			Options = options;
			Name = name;
		}
	}
}
