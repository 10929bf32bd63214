/*
 * A FrameworkElement subclass that adds no members of its own.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableFrameworkElement : FrameworkElement
	{
	}
}
