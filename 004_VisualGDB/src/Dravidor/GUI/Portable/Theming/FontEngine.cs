using System;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// The font half of the theming engines: the host installs a callback that reads its own font
	/// settings (code font, terminal font) and publishes them as the common font resource keys.
	/// </summary>
	public class FontEngine : ThemingOrFontEngine
	{
		private Action<FontEngine> _FontLoadCallback;

		/// <summary>
		/// The fonts are loaded through the callback as soon as it is installed.
		/// </summary>
		public Action<FontEngine> FontLoadCallback
		{
			get => _FontLoadCallback;
			set
			{
				_FontLoadCallback = value;
				value?.Invoke(this);
			}
		}

		protected override ChunkState WrapReflectableChunk<TChunk>(TChunk chunk)
		{
			if (chunk == null)
				throw new ArgumentNullException(nameof(chunk));
			return new ReflectedThemeChunkWrapper(chunk, null, default(ChunkState.ChunkOptions), null);
		}

		protected override TChunk CreateNewChunk<TChunk>() => new TChunk();
	}
}
