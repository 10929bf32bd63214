/*
 * Tracks a group's tri-state check value, derived from its children and cached until invalidated.
 * Setting a definite value enables or disables the group's tracepoints through the shared
 * collection.
 */
using GardaTec.Debugging.Tracing.ToolWindows.Models.BackingData;
using MeldeTia.Tools;
using System.Linq;

namespace GardaTec.Debugging.Tracing.ToolWindows.Models
{
	public abstract class TracepointGroupNodeBase : TracepointNodeBase
	{
		protected bool? _CachedIsChecked;
		protected bool _IsCachedCheckedValid;

		protected TracepointGroupNodeBase(CodedTracepointNodeCollection collection, TracepointNodeBase parentNode) : base(collection, parentNode)
		{
		}

		public override bool? IsChecked
		{
			get
			{
				if (!_IsCachedCheckedValid)
				{
					_CachedIsChecked = RecomputeIsChecked();
					_IsCachedCheckedValid = true;
				}
				return _CachedIsChecked;
			}
			set
			{
				// A null (mixed) assignment is ignored.
				if (!value.HasValue)
					return;
				// Only tracepoints whose state differs from the requested value are modified.
				var tpToToggle = CodedTracepointNodeCollection.GetAllTracepointsRecursively(new RootNodeSource<TracepointNodeBase>(this)).Where(t => t.Node.IsChecked != value).ToArray();
				_Collection.Modify(value.Value ? CodedTracepointNodeCollection.TracepointOperation.Enable : CodedTracepointNodeCollection.TracepointOperation.Disable, tpToToggle.ArraySelect(x=>x.Node), null);
			}
		}

		public override TracepointLevelWrapper Level { get { return null; } set { } }

		private bool? RecomputeIsChecked()
		{
			// An empty group reads as unchecked.
			if (!HasChildren)
				return false;

			// Example: children true,false give null; true,true give true; false,false give false.
			bool hasAllFalse = false, hasAllTruth = false;
			foreach (var child in Children)
			{
				var child_checked = child.IsChecked;
				if (!child_checked.HasValue)
					return null;
				else if (child_checked.Value)
					hasAllTruth = true;
				else
					hasAllFalse = true;
				if (hasAllFalse && hasAllTruth)
					return null;
			}
			return hasAllTruth;
		}

		public override void InvalidateIsChecked()
		{
			// Skipping an already-invalid cache avoids repeated change notifications and repeated
			// base calls.
			if (!_IsCachedCheckedValid)
				return;
			_IsCachedCheckedValid = false;
			OnPropertyChanged(nameof(IsChecked));
			base.InvalidateIsChecked();
		}
	}
}
