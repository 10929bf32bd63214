namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// The preset(s) that a preset is shown as depending on in the preset list: its parents, or
	/// else its configure preset.
	/// </summary>
	public class CMakePresetReference
	{
		public enum PresetReferenceKind
		{
			parent,
			configure,
		}

		public PresetReferenceKind Kind { get; }
		public string Text { get; }

		public CMakePresetReference(PresetReferenceKind kind, string text)
		{
			Kind = kind;
			Text = text;
		}

		public override string ToString() => Kind + ": " + Text;
	}
}
