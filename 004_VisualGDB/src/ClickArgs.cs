using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// A click with modifier keys at a position of an editor document, on pressing or on releasing
/// the button.
/// </summary>
public class ClickArgs
{
	public ClickArgs(PortableKeyModifiers modifiers, CharPosition position, bool isUp)
	{
		Modifiers = modifiers;
		Position = position;
		IsUp = isUp;
	}

	public PortableKeyModifiers Modifiers { get; }

	public CharPosition Position { get; }

	public bool IsUp { get; }

	public bool Handled { get; set; }
}
