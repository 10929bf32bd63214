/*
 * Carries keyboard input to event handlers. Key-down and key-up args hold a key code plus modifier
 * flags, and text-input args hold a string. All three inherit a settable Handled flag from the
 * abstract base.
 */
using System;
using Dravidor.ObjectSystem.Keyboard;

public abstract class KeyHandledEventArgs : EventArgs
{
    private bool m_Handled;

    /// <summary>
    /// Handlers set this to mark the input as consumed; the class only stores the flag and never
    /// reads it.
    /// </summary>
    public bool Handled
    {
        get { return m_Handled; }
        set { m_Handled = value; }
    }

    /// <summary>
    /// Protected, so only derived types, such as the three nested ones, can be created.
    /// </summary>
    protected KeyHandledEventArgs()
    {
    }

    public class KeyDownEventArgs : KeyHandledEventArgs
    {
        public readonly PortableKeyCode Code;
        public readonly PortableKeyModifiers Modifiers;

        /// <summary>
        /// Packs the stored modifiers and key code into a KeyShortcut, passing modifiers first.
        /// </summary>
        public KeyShortcut ToKeyInput()
        {
            return new KeyShortcut(Modifiers, Code);
        }

        public KeyDownEventArgs(PortableKeyCode code, PortableKeyModifiers modifiers)
        {
            Code = code;
            Modifiers = modifiers;
        }

        /// <summary>
        /// True if any bit of the argument is set in Modifiers, so passing Ctrl|Shift while only
        /// Shift is held still returns true.
        /// </summary>
        public bool HasModifier(PortableKeyModifiers modifier)
        {
            return (Modifiers & modifier) != 0;
        }
    }

    public class KeyUpEventArgs : KeyHandledEventArgs
    {
        public readonly PortableKeyCode Code;
        public readonly PortableKeyModifiers Modifiers;

        public KeyUpEventArgs(PortableKeyCode code, PortableKeyModifiers modifiers)
        {
            Code = code;
            Modifiers = modifiers;
        }
    }

    public class TextInputEventArgs : KeyHandledEventArgs
    {
        public readonly string Text;

        public TextInputEventArgs(string text)
        {
            Text = text;
        }
    }
}
