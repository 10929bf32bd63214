namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// The state of a theme chunk whose values are read and written through reflection on its
	/// public fields.
	/// </summary>
	public class ReflectedThemeChunkWrapper : ChunkState
	{
		public ReflectedThemeChunkWrapper(object chunk, ChunkState parent, ChunkOptions options, string name)
			: base(chunk, parent, options, name)
		{
		}
	}
}
