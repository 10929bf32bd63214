using System;
using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// A mouse event over a terminal screen, in character cells, which the terminal may report to the
/// program running in it.
/// </summary>
public abstract class InputEvents : EventArgs
{
	public readonly LineCursor Position;

	public readonly PortableKeyModifiers Modifiers;

	/// <summary>
	/// Set once the terminal has reported the event, so the editor does not act on it too.
	/// </summary>
	public bool Handled;

	protected InputEvents(LineCursor position, PortableKeyModifiers modifiers)
	{
		Position = position;
		Modifiers = modifiers;
	}

	/// <summary>
	/// The modifier bits of an xterm mouse report: Shift 4, Alt or Meta 8, Control 16.
	/// </summary>
	public int ModifierFlags
	{
		get
		{
			int flags = 0;
			if ((Modifiers & PortableKeyModifiers.Shift) != 0)
				flags |= 4;
			if ((Modifiers & (PortableKeyModifiers.Alt | PortableKeyModifiers.Meta)) != 0)
				flags |= 8;
			if ((Modifiers & PortableKeyModifiers.Control) != 0)
				flags |= 16;
			return flags;
		}
	}

	public class MouseButtonEvent : InputEvents
	{
		public readonly MouseButton2 Button;

		public readonly bool IsRelease;

		public MouseButtonEvent(LineCursor position, MouseButton2 button, PortableKeyModifiers modifiers, bool isRelease) : base(position, modifiers)
		{
			Button = button;
			IsRelease = isRelease;
		}
	}

	public class MouseMoveEvent : InputEvents
	{
		public MouseMoveEvent(LineCursor position, PortableKeyModifiers modifiers) : base(position, modifiers)
		{
		}
	}

	public class MouseWheelEvent : InputEvents
	{
		/// <summary>
		/// Positive when the wheel turns away from the user.
		/// </summary>
		public readonly int Delta;

		public MouseWheelEvent(LineCursor position, PortableKeyModifiers modifiers, int delta) : base(position, modifiers)
		{
			Delta = delta;
		}
	}
}
