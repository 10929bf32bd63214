/*
 * Wraps one debugger stack frame for display: its description as colored text blocks,
 * re-highlighted for a text filter, plus the build target that owns the frame's source file.
 */
using MeldeTia.Text;
using Dravidor.GUI.Portable.Abstractions;
using ZalmeZa.Debugging;
using ZalmeZa.EmbeddedDevelopment;
using System;

namespace GardaTec.Debugging.ToolWindows
{
	public class PresentableStackFrameWrapper : ObservableBase
	{
		private ColoredTextBlockCollection _Blocks;
		public DebugStackFrame Frame { get; }

		public ColoredTextBlockCollection Blocks
		{
			get => _Blocks;
			set
			{
				_Blocks = value;
				OnPropertyChanged(nameof(Blocks));
			}
		}
		readonly ITargetLocatorService _TargetLocator;

		public string TargetName => ProvideTarget()?.Name;
		public Enum TargetIcon => ProvideTarget()?.Icon;

		/// <summary>
		/// Returns null when the frame has no valid source location, and an empty target when there
		/// is no locator or it finds nothing.
		/// </summary>
		private TargetWithIcon ProvideTarget()
		{
			var sl = Frame.File;
			if (sl.IsValid)
				return _TargetLocator?.GetTargetOfSourceFile(sl.File) ?? new TargetWithIcon(null, null);
			else
				return null;
		}

		public PresentableStackFrameWrapper(DebugStackFrame frame, ITargetLocatorService targetLocator)
		{
			Frame = frame;
			_TargetLocator = targetLocator;
			_Blocks = ColoredTextBlockCollection.MakeSimple(Frame.Description);
		}

		public bool ApplyFilter(string filter)
		{
			// A null or empty filter matches every frame; otherwise a case-insensitive miss resets
			// the plain text and reports no match, while a hit highlights every occurrence.
			if (!string.IsNullOrEmpty(filter) && Frame.Description.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
			{
				Blocks = ColoredTextBlockCollection.MakeSimple(Frame.Description);
				return false;
			}

			Blocks = ColoredTextBlockCollection.HighlightAll(Frame.Description, filter, StringComparison.OrdinalIgnoreCase, CacheScope.Highlight);
			return true;
		}
	}
}
