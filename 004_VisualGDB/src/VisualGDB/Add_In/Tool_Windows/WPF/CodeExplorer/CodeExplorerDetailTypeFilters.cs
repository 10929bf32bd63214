/*
 * Groups eight settable type-based filters, one per kind of detail (readers, writers, allocators,
 * deallocators, stack instances, instances, pointers, smart pointers), so they travel together as
 * one object.
 */
using CppProjectEngine.Interfaces;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class CodeExplorerDetailTypeFilters
	{
		public ISimpleTypeBasedFilter Readers { get; set; }
		public ISimpleTypeBasedFilter Writers { get; set; }
		public ISimpleTypeBasedFilter Allocators { get; set; }
		public ISimpleTypeBasedFilter Deallocators { get; set; }
		public ISimpleTypeBasedFilter StackInstances { get; set; }
		public ISimpleTypeBasedFilter Instances { get; set; }
		public ISimpleTypeBasedFilter Pointers { get; set; }
		public ISimpleTypeBasedFilter SmartPointers { get; set; }
	}
}
