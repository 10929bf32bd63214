/*
 * Modes for the string-to-visibility converter: normal, inverted or list.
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
