/*
 * A named node in the descriptor tree reports its stored Depth as its level and turns into a named
 * descriptor carrying Name and Value. When entries are collected, it adds one Named entry at that
 * depth.
 */
using System.Collections.Generic;

internal partial class DescriptorBuilder
{
	private abstract partial class DescriptorNode
	{
		public class NamedDescriptorNode : DescriptorNode
		{
			public int Depth;
			public string Name;
			public string Value;

			public override int Level
			{
				get { return Depth; }
			}

			public override string ToString()
			{
				return Name + ": " + Value;
			}

			public override DescriptorModel.Descriptor CreateDescriptor()
			{
				var descriptor = new DescriptorModel.Descriptor.NamedDescriptor();
				descriptor.Name = Name;
				descriptor.Value = Value;
				return descriptor;
			}

			public override void CollectEntries(List<DescriptorBuilder.Entry> entries)
			{
				entries.Add(new DescriptorBuilder.Entry { Level = Depth, Kind = DescriptorBuilder.EntryKind.Named });
			}
		}
	}
}
