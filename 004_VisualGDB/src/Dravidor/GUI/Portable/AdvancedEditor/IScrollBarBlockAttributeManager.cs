using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// How the blocks of each highlight kind look, and which kind a block shows when spans of two
	/// kinds merge into it.
	/// </summary>
	public interface IScrollBarBlockAttributeManager<TEnum> where TEnum : Enum
	{
		ScrollBarBlockAttributes GetAttributesForType(TEnum type);
		TEnum CombineValues(TEnum x, TEnum y);
	}
}
