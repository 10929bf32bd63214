using System;

namespace Dravidor.GUI.Portable.Theming
{
	[Flags]
	public enum ColorRegistrationFlags
	{
		None = 0,
		/// <summary>
		/// The zero member of the enum (usually "none") gets no color.
		/// </summary>
		SkipZeroEnumValue = 1,
		/// <summary>
		/// Registering an enum a second time returns the first collection instead of throwing.
		/// </summary>
		ReturnExistingIfPresent = 2,
	}
}
