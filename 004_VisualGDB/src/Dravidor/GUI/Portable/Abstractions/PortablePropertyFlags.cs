using System;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// Options of a property registered through PortablePropertyFactory; they map onto the WPF
	/// metadata options of the same meaning.
	/// </summary>
	[Flags]
	public enum PortablePropertyFlags
	{
		None = 0,
		AffectsMeasure = 1,
		AffectsRender = 2,
		IsTwoWay = 4,
	}
}
