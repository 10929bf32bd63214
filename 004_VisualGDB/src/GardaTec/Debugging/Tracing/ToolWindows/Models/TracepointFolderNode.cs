using System.Collections.Generic;

namespace GardaTec.Debugging.Tracing.ToolWindows.Models
{
	/// <summary>
	/// A folder of the tracepoint list: a virtual folder that the tags name (grouping by folder;
	/// tracepoints can be moved in and out of it), or the source file that the tracepoints stand in
	/// (grouping by file).
	/// </summary>
	public class TracepointFolderNode : TracepointGroupNodeBase
	{
		public readonly bool IsVirtual;

		public TracepointFolderNode(CodedTracepointNodeCollection collection, TracepointNodeBase parentNode, string name, bool isVirtual)
			: base(collection, parentNode)
		{
			Name = name;
			IsVirtual = isVirtual;
		}

		public override string PersistentID => (IsVirtual ? "folder:" : "file:") + string.Join("/", GetFolderPath(true));

		/// <summary>
		/// The names of the folders from the top of the list down to this one (with this one when
		/// includeSelf is set).
		/// </summary>
		public string[] GetFolderPath(bool includeSelf)
		{
			var path = new List<string>();
			for (var node = includeSelf ? this : ParentNode; node != null; node = node.ParentNode)
				if (node is TracepointFolderNode folder)
					path.Insert(0, folder.Name);
			return path.ToArray();
		}

		internal void AddChild(TracepointNodeBase node)
		{
			Children.Add(node);
			InvalidateIsChecked();
		}
	}
}
