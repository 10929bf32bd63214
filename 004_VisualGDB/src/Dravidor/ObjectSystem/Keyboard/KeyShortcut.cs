namespace Dravidor.ObjectSystem.Keyboard
{
	/// <summary>
	/// A key together with the modifiers held while it was pressed.
	/// </summary>
	public struct KeyShortcut
	{
		public readonly PortableKeyModifiers Modifiers;
		public readonly PortableKeyCode Code;

		public KeyShortcut(PortableKeyModifiers modifiers, PortableKeyCode code)
		{
			Modifiers = modifiers;
			Code = code;
		}

		public override string ToString() => Modifiers == PortableKeyModifiers.None ? Code.ToString() : $"{Modifiers.ToString().Replace(", ", "+")}+{Code}";
	}
}
