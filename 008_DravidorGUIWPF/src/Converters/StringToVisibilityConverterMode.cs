/*
 * Selects which variant of string-to-visibility conversion a converter applies.
 */
using System.Collections.Generic;
using System.Windows;

namespace Dravidor.GUI.WPF.Converters
{
	public enum StringToVisibilityConverterMode
	{
		Normal,
		Inverted,
		List,
	}
}
