/*
 * Exposes the ContainerVisual's protected Children collection publicly as VisualChildren.
 */
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
	public abstract class PortableContainerVisual : ContainerVisual
	{
		public VisualCollection VisualChildren => Children;
	}
}
