/*
 * An enum color collection whose members' colors can also be set.
 */
using System;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	public interface IEditableEnumColorCollection<TEnum> : IEnumColorCollection<TEnum> where TEnum : Enum
	{
		void SetColor(TEnum value, Color color);
	}
}
