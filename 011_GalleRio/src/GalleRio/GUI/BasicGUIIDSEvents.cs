/*
 * Carries a new title text as event data, and tags activation reasons with an attribute that holds
 * a display name and flags.
 */
#region

using System;

#endregion

namespace GalleRio.GUI
{
	public class TitleChangedEventArgs : EventArgs
	{
		public string NewText;
	}

	public class ActivationReasonInfoAttribute : Attribute
	{
		public readonly string Name;
		public readonly ActivationReasonFlags Flags;
		public ActivationReasonInfoAttribute(string name, ActivationReasonFlags flags = ActivationReasonFlags.None)
		{ Name = name; Flags = flags; }
    }

	public class DebugSessionStartingAttribute : ActivationReasonInfoAttribute
	{
		public const string Text = "Debug Session Starting";
        /// <summary>
        /// Always passes Text as the name, and defaults the flags to ImplicitByDefault rather than
        /// the base's None.
        /// </summary>
        public DebugSessionStartingAttribute(ActivationReasonFlags flags = ActivationReasonFlags.ImplicitByDefault) : base(Text, flags) {}
    }
}
