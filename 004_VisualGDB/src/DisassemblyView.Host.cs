using System;
using System.Collections.Generic;
using MeldeTia.Tasks;

public partial class DisassemblyView
{
	/// <summary>
	/// The window that shows the view: it repaints it (full: the lines were replaced), shows the
	/// status of a load, places the caret and shows the instructions around the focused one.
	/// </summary>
	public interface IHost
	{
		void Invalidate(bool full);

		void ShowStatus(StatusReport status);

		void UpdateSelection(CopyRange selection);

		void ShowNeighborhood(InstructionSlice slice);

		void SetPlaceholderVisible(bool visible);

		CharPosition CaretPosition { get; set; }
	}

	/// <summary>
	/// Where the instructions come from (the debugged target): reads instructions around an
	/// anchor, resolves their source locations and finds the address of a request.
	/// MaxRetries is the size of an address in bytes; null when not known.
	/// </summary>
	public interface ILoadSource
	{
		bool IsUnavailable { get; }

		int? MaxRetries { get; }

		IAsyncOperation<ArrayHolder> ReadInstructions(LineRange range);

		IAsyncOperation<InstructionLocation[]> ResolveLocations(Instruction[] instructions, LocationQueryFlags flags);

		IAsyncOperation<ILinearAddress> Fetch(ILoadRequest request, bool exact);
	}

	/// <summary>
	/// The lines the window shows now, from FirstLine to LastLine, and its selection.
	/// </summary>
	public class SelectionState
	{
		public readonly IInstructionNode FirstLine;
		public readonly IInstructionNode LastLine;
		public readonly CopyRange Range;

		public SelectionState(IInstructionNode firstLine, IInstructionNode lastLine, CopyRange range)
		{
			FirstLine = firstLine;
			LastLine = lastLine;
			Range = range;
		}
	}

	public enum FetchDirection
	{
		AfterAnchorIncludingAnchor,
		BeforeAnchor,
		AfterAnchor,
	}

	/// <summary>
	/// Count instructions to read next to the one Request names, in Direction.
	/// </summary>
	public struct LineRange
	{
		public readonly ILoadRequest Request;
		public readonly int Count;
		public readonly FetchDirection Direction;

		public LineRange(ILoadRequest request, int count, FetchDirection direction)
		{
			Request = request;
			Count = count;
			Direction = direction;
		}
	}

	/// <summary>
	/// The loaded instructions around a focused one: Before from the nearest up, After from the
	/// focused one down.
	/// </summary>
	public struct InstructionSlice
	{
		public readonly Instruction[] Before;
		public readonly Instruction[] After;

		public InstructionSlice(Instruction[] before, Instruction[] after)
		{
			Before = before;
			After = after;
		}

		public int Count => Before.Length + After.Length;
	}

	[Flags]
	public enum LocationQueryFlags
	{
		None = 0,
		SourceLine = 1,
		Function = 2,
	}
}
