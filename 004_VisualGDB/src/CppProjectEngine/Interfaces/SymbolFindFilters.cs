/*
 * A value type with nine ISimpleTypeBasedFilter slots, each named after a kind of symbol usage.
 * Unset slots stay null, and assigning the struct copies all nine references.
 */
using CppProjectEngine.Reconstructed;
using VisualGDBExtensibility;

namespace CppProjectEngine.Interfaces
{
	public struct SymbolFindFilters
	{
		public ISimpleTypeBasedFilter Declaration { get; set; }
		public ISimpleTypeBasedFilter Write { get; set; }
		public ISimpleTypeBasedFilter Call { get; set; }
		public ISimpleTypeBasedFilter AddressOf { get; set; }
		public ISimpleTypeBasedFilter TypeConversion { get; set; }
		public ISimpleTypeBasedFilter Instantiation { get; set; }
		public ISimpleTypeBasedFilter Sizeof { get; set; }
		public ISimpleTypeBasedFilter Other { get; set; }
		public ISimpleTypeBasedFilter Macro { get; set; }
	}
}
