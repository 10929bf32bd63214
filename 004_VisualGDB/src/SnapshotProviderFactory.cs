/*
 * Turns serialized tracepoint data into a snapshot whose recorded expression values can be browsed
 * per thread and frame. CreateProvider reads the node trees and their descriptors from the tag
 * reader and hands the descriptors, along with the snapshot table, to a resolver. The resolver
 * maps a location query to a label path through one tree, and it lazily groups descriptors by
 * thread and frame. Each group rebuilds display nodes recursively from the stored trees and takes
 * the type and full name for each node from the snapshot table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using ZalmeZa.FileFormats.InstructionSetArchitecture;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Interfaces;
using ZalmeZa.Tools;
using ZalmeZa.Vendor;
using VisualGDBExpressions.Display;

public class SnapshotProviderFactory : ITraceSchemaValue, IPhysicalTracepointHandler
{
	public void ApplyOptions(BinaryTagWriter writer, IHashProvider hashProvider)
	{
		writer.SetComponent(2);
	}

	public PhysicalTracepointSnapshot CreateProvider(IStoredPhysicalTracepoint loc, ref BinaryTagReader reader, ExpressionSnapshotTable snapshots)
	{
		NodeInfo.NodeDescriptor[] descriptors;
		return new PhysicalTracepointSnapshot(NodeInfo.Serializer.Read(ref reader, out descriptors), new ExpressionResolver(descriptors, snapshots));
	}

	private class ExpressionResolver : IRangeCalculator
	{
		private readonly NodeInfo.NodeDescriptor[] m_Descriptors;
		private readonly ExpressionSnapshotTable m_Snapshots;
		private Dictionary<ThreadAndFrame, ExpressionGroup> m_Groups;

		public ExpressionResolver(NodeInfo.NodeDescriptor[] descriptors, ExpressionSnapshotTable snapshots)
		{
			m_Descriptors = descriptors;
			m_Snapshots = snapshots;
		}

		public FrameRecord? Locate(LocateQuery query)
		{
			// A null descriptor array is treated as empty, so null is returned. Otherwise the
			// first descriptor whose tree holds a matching node wins.
			foreach (var descriptor in m_Descriptors ?? new NodeInfo.NodeDescriptor[0])
			{
				var path = new List<string>();
				if (FindPath(descriptor.Root, query, path))
				{
					// FindPath appends names from the match back up to the root, so reversing puts
					// the root first: a match at c under root a via child b builds [c, b, a],
					// which gives Label a and Tags [b, c].
					path.Reverse();
					return new FrameRecord
					{
						Label = path[0],
						Location = new ThreadAndFrame(descriptor.ThreadIndex, descriptor.FrameIndex),
						Tags = path.Skip(1).ToArray()
					};
				}
			}
			return null;
		}

		private bool FindPath(NodeInfo.ExpressionNode node, LocateQuery query, List<string> path)
		{
			// A matching node ends the search before its own children are visited. Siblings are
			// tried in order, so the first matching branch wins.
			if (LocateQuery.Matches(node.Location, query))
			{
				path.Add(node.Name);
				return true;
			}

			foreach (var child in node.Children ?? new NodeInfo.ExpressionNode[0])
			{
				if (FindPath(child, query, path))
				{
					path.Add(node.Name);
					return true;
				}
			}
			return false;
		}

		private Dictionary<ThreadAndFrame, ExpressionGroup> BuildGroups()
		{
			var groups = new Dictionary<ThreadAndFrame, ExpressionGroup>();
			if (m_Descriptors == null)
				return groups;

			foreach (var descriptor in m_Descriptors)
			{
				var key = new ThreadAndFrame(descriptor.ThreadIndex, descriptor.FrameIndex);
				ExpressionGroup group;
				// Descriptors that share a thread and frame go into one group, in array order.
				if (!groups.TryGetValue(key, out group))
					groups[key] = group = new ExpressionGroup(new List<NodeInfo.NodeDescriptor>(), m_Snapshots);
				group.AddEntry(descriptor);
			}
			return groups;
		}

		public IResultProvider Combine(int threadIndex, int frameIndex)
		{
			// Groups are built on the first Combine and then reused. For a thread and frame with
			// no descriptors, TryGetValue leaves group null, so null is returned.
			if (m_Groups == null)
				m_Groups = BuildGroups();
			var key = new ThreadAndFrame(threadIndex, frameIndex);
			ExpressionGroup group;
			m_Groups.TryGetValue(key, out group);
			return group;
		}

		private class ExpressionGroup : IResultProvider
		{
			private readonly List<NodeInfo.NodeDescriptor> m_Entries;
			private readonly ExpressionSnapshotTable m_Snapshots;
			private Dictionary<string, NodeInfo.ExpressionNode> m_NodesByName;

			public ExpressionGroup(List<NodeInfo.NodeDescriptor> entries, ExpressionSnapshotTable snapshots)
			{
				m_Entries = entries;
				m_Snapshots = snapshots;
			}

			private Dictionary<string, NodeInfo.ExpressionNode> GetNodesByName()
			{
				if (m_NodesByName != null)
					return m_NodesByName;

				m_NodesByName = new Dictionary<string, NodeInfo.ExpressionNode>();
				foreach (var entry in m_Entries)
				{
					// Roots with a null name are skipped. A later root with a repeated name
					// replaces the earlier one in the lookup.
					if (entry.Root.Name != null)
						m_NodesByName[entry.Root.Name] = entry.Root;
				}
				return m_NodesByName;
			}

			private static DataNode CreateNode(NodeInfo.ExpressionNode node, ExpressionSnapshotTable snapshots)
			{
				DebugOptions options = NodeInfo.GetOptions(node.Flags);
				DataValue value;
				// Without raw data, the node shows only its display text, or an empty string when
				// that text is null.
				if (node.Data == null)
					value = new StringDataValue(node.DisplayText ?? "", options, DebugArtifactIcon.Timer, null);
				else
					value = new RawDataValue(node.Data, options, DebugArtifactIcon.Timer, null) { DisplayText = node.DisplayText };

				// When no table is present or the lookup yields nothing, the default snapshot is
				// used, whose Expression is null, so FullName is left null.
				ExpressionSnapshotInfo snapshot = snapshots?.Lookup(node.Location) ?? default(ExpressionSnapshotInfo);
				DataNode[] children = node.Children == null ? null : DataExtensions.ArraySelect(node.Children, child => CreateNode(child, snapshots));
				return new DebuggerExceptionBase(node.Name, value, children) { FullName = snapshot.Expression?.FullName, Type = snapshot.Type };
			}

			public DataNode Resolve(LocalizedString name, ScanOptions options)
			{
				NodeInfo.ExpressionNode node;
				// A null original name is looked up as an empty string. A miss yields an error
				// node keyed by name.Key rather than null.
				if (GetNodesByName().TryGetValue(name.Original ?? "", out node))
					return CreateNode(node, m_Snapshots);
				return new DebuggerExceptionBase(name.Key, name.Original + " was not recorded at this point", null, DebugOptions.Error);
			}

			public IAsyncOperation<DataNode[]> Fetch(SourceQuery2 query)
			{
				// Only an all-children query is answered, synchronously, with one node per root
				// entry; any other query returns null.
				if (query is SourceQuery2.AllChildren)
				{
					var result = new List<DataNode>();
					foreach (var entry in m_Entries)
						result.Add(CreateNode(entry.Root, m_Snapshots));
					return new CompletedRunningTask<DataNode[]>(result.ToArray());
				}
				return null;
			}

			public NodeInfo.NodeDescriptor[] Enumerate()
			{
				return m_Entries.ToArray();
			}

			internal void AddEntry(NodeInfo.NodeDescriptor entry)
			{
				m_Entries.Add(entry);
				// Clears the name cache so the next lookup rebuilds it with the new entry
				// included.
				m_NodesByName = null;
			}
		}
	}
}
