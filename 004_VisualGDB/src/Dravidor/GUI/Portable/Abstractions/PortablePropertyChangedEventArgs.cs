/*
 * Copies a WPF property change into readonly fields so portable controls can check which property
 * changed, using either a raw or typed handle.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortablePropertyChangedEventArgs
	{
		public readonly DependencyProperty Property;
		public readonly object OldValue, NewValue;

		public PortablePropertyChangedEventArgs(DependencyPropertyChangedEventArgs e)
		{
			Property = e.Property;
			OldValue = e.OldValue;
			NewValue = e.NewValue;
		}

		/// <summary>
		/// Defers to the typed handle, which compares its wrapped WPF property.
		/// </summary>
		public bool MatchesProperty<T>(StyledProperty<T> property) => property.MatchesProperty(Property);

		public bool MatchesProperty(DependencyProperty property) => property == Property;
	}
}
