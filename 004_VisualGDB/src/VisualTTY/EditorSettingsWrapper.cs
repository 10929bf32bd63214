/*
 * Exposes the editor part of a GlobalSettings object, and the setters write straight through to
 * the wrapped settings rather than keeping copies.
 */
using ManagedLibSSH2.Settings;

namespace VisualTTY
{
	public class EditorSettingsWrapper
	{
		GlobalSettings _Settings;

		public EditorSettingsWrapper(GlobalSettings globalSettings)
		{
			_Settings = globalSettings;
		}

		public string TemporaryDirectory
		{
			get { return _Settings.Editor.TemporaryDirectory; }
			set { _Settings.Editor.TemporaryDirectory = value; }
		}

		public int TabSize
		{
			get { return _Settings.Editor.TabSize; }
			set { _Settings.Editor.TabSize = value; }
		}

		public GlobalSettings.EditorColors Colors
		{
			get
			{
				// The palette follows the global theme: Dark picks DarkColors, and any other theme
				// value picks LightColors.
				if (_Settings.Theme == ManagedLibSSH2.Settings.SmarTTYTheme.Dark)
					return _Settings.Editor.DarkColors;
				else
					return _Settings.Editor.LightColors;
			}
		}
	}
}
