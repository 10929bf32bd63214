/*
 * Shows a disassembly listing as an editor text view whose lines are created on demand around an
 * anchor line and filled from an asynchronous load source. DisassemblyView owns a
 * DisassemblyLoader, which holds the current line and at most one pending task. When the host
 * reports a new selection state, the loader takes the visible range of line numbers and asks the
 * LineCache what is missing. It reads those instructions, then resolves source locations for lines
 * that still lack them. Line numbers are relative to the cache's head line (0), negative above it
 * and positive below. Reloading either renumbers an existing cache around a line matching the new
 * address or starts a fresh cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public partial class DisassemblyView : TextEditorBase, IDisassemblyView
{
	private const double MaxScrollValue = 1000000;
	/// <summary>
	/// Caps the lines moved by one IncrementalScroll call in either direction; a request for -250
	/// lines moves at most 100 lines up.
	/// </summary>
	private const int MaxArtificialScroll = 100;

	private readonly ViewportScroller m_Scroller;
	private IHost m_Host;
	private readonly DisassemblyLoader m_Loader;
	private readonly IStatusSink m_Presentation;
	private readonly IColorMappable m_Options = ValueWrappers.Wrap<DisassemblyColorScheme>(DisassemblyColorScheme.Default);

	/// <summary>
	/// Moves the current line by neighbor steps and stores it back through CurrentLine, which also
	/// clears the loader's failure flag so fetching can resume. With an unavailable source the walk
	/// stops before the first unloaded line, so scrolling cannot run into empty lines.
	/// </summary>
	void IncrementalScroll(int count)
	{
		var anchor = m_Loader.CurrentLine;
		if (count == 0 || anchor == null)
			return;

		if (count > MaxArtificialScroll)
			count = MaxArtificialScroll;
		else if (count < -MaxArtificialScroll)
			count = -MaxArtificialScroll;

		// Each pass moves one line toward the sign of count; for count 3 the loop runs with 3, 2,
		// 1 and ends at 0.
		while (count != 0)
		{
			var next = anchor.Neighbor(count > 0);
			if (next == null || (m_Loader.Source.IsUnavailable && next.Instruction == null))
				break;
			anchor = next;
			count -= Math.Sign(count);
		}
		m_Loader.CurrentLine = anchor;
		m_Host.Invalidate(false);
	}

	/// <summary>
	/// Only disassembly lines carry an instruction and location; any other node yields the default
	/// value with a null instruction.
	/// </summary>
	public static InstructionInfo ToInstructionInfo(IInstructionNode instruction)
	{
		var l = instruction as DisassemblyLine;
		if (l != null)
			return new InstructionInfo(l.Instruction, l.Location);
		return default(InstructionInfo);
	}

	/// <summary>
	/// The byte width comes from the source's MaxRetries value and falls back to 4 when there is no
	/// source or no value.
	/// </summary>
	private string FormatAddress(ulong? address)
	{
		int? width = m_Loader.Source?.MaxRetries;
		int bytes = width.GetValueOrDefault(4);
		// With 4 bytes this returns ten dots, the same width as "0x" plus eight hex digits, so
		// unloaded lines keep the address column aligned.
		if (!address.HasValue)
			return new string('.', bytes * 2 + 2);

		// With 4 bytes the format is "X8", so address 0x401000 prints as 0x00401000.
		return "0x" + address.Value.ToString("X" + (bytes * 2).ToString());
	}

	/// <summary>
	/// No cache exists until Reload is called, so the loader's current line stays null and
	/// IncrementalScroll returns at once.
	/// </summary>
	public DisassemblyView(IHost host, ILoadSource source, UiDispatcher dispatcher)
	{
		m_Host = host;
		m_Loader = new DisassemblyLoader(this, source, dispatcher);
		m_Scroller = new ViewportScroller(this);
	}

	public override IScrollable Viewport
	{
		get { return m_Scroller; }
	}

	public IStatusSink Presentation
	{
		get { return m_Presentation; }
	}

	public IColorMappable Options
	{
		get { return m_Options; }
	}

	public override Nullable<int> CompareLocations(CharPosition anchor1, CharPosition anchor2)
	{
		DisassemblyLine l1 = anchor1.Line as DisassemblyLine;
		DisassemblyLine l2 = anchor2.Line as DisassemblyLine;
		if (l1 == null || l2 == null)
			return null;

		if (l1.cache != l2.cache)
			return null;
		int d = l1.LineNumber - l2.LineNumber;
		if (d != 0)
			return d;

		if (anchor1.Element == null && anchor2.Element == null)
			return anchor1.Offset - anchor2.Offset;

		return LineModel.CompareTokens(anchor1, anchor2, l1, l2);
	}

	/// <summary>
	/// Records the token index of a position so LineIndexLocator can find the same token on another
	/// line; returns null when the position is not on a token of a collection line.
	/// </summary>
	public ILocator CreateResolver(CharPosition position)
	{
		var item = position.Line as LineModel.CollectionItem;
		if (item != null && position.Element != null)
		{
			int index = item.GetElements().IndexOf(position.Element);
			if (index >= 0)
				return new LineIndexLocator(index);
		}
		return null;
	}

	/// <summary>
	/// Both source-coordinate conversions throw, so this view cannot be mapped to or from source
	/// coordinates.
	/// </summary>
	public CharPosition GetPosition(SourceCoordinates coordinates)
	{
		throw new NotSupportedException();
	}

	public SourceCoordinates GetSourceCoordinates(CharPosition position)
	{
		throw new NotSupportedException();
	}

	public IEnumerable<LineElement> EnumerateLines(IInstructionNode start, LineElement layout, int first, int last)
	{
		return LineModel.EnumerateParents(start, layout, first, last);
	}

	/// <summary>
	/// Starts from start, or from the current line when start is not a disassembly line, and first
	/// moves offset lines. If a neighbor is missing during that move, only the line reached is
	/// yielded, and only when includeBoundary is set. From there it yields lines lazily in
	/// direction. With an available source the walk only ends on a missing neighbor, so the caller
	/// decides how many lines to take.
	/// </summary>
	public override IEnumerable<IInstructionNode> EnumerateLines(IInstructionNode start, int offset, int direction, bool includeBoundary)
	{
		var line = DisassemblyLine.AsLine(start) ?? m_Loader.CurrentLine;
		while (offset != 0)
		{
			var next = line.Neighbor(offset > 0);
			if (next == null)
			{
				if (includeBoundary)
					yield return line;
				yield break;
			}
			line = next;
			offset -= Math.Sign(offset);
		}

		yield return line;

		for (;;)
		{
			line = line.Neighbor(direction > 0);
			if (line == null)
				yield break;
			// With an unavailable source, lines without an instruction end the enumeration so
			// nothing past the loaded data is shown.
			if (line.Instruction == null && m_Loader.Source.IsUnavailable)
				yield break;
			yield return line;
		}
	}

	public override IEnumerable<LineElement> RenderLine(IInstructionNode line, LineElement start, int offset, int step)
	{
		return LineModel.EnumerateParents(line, start, offset, step);
	}

	/// <summary>
	/// The loader keeps this state as the latest visible range and starts whatever fetch it needs.
	/// </summary>
	internal void OnStateChanged(SelectionState state)
	{
		m_Loader.Load(state);
	}

	/// <summary>
	/// When selectAnchor is set, the line matching the request becomes the focus line once it is
	/// found or first loaded.
	/// </summary>
	internal void Reload(ILoadRequest request, bool selectAnchor)
	{
		m_Loader.Reset(request, selectAnchor);
	}

	/// <summary>
	/// Copies loaded lines between the range ends as text. Both ends must be disassembly lines in
	/// the same cache, and a backwards selection is swapped first. Lines without an instruction are
	/// skipped; if none remain, output is left untouched.
	/// </summary>
	public void CopyRangeToText(CopyRange range, ITextOutput output)
	{
		if (!range.IsValid)
			return;

		var first = DisassemblyLine.AsLine(range.Start.Line);
		var last = DisassemblyLine.AsLine(range.End.Line);
		if (first == null || last == null || first.cache != last.cache)
			return;

		int from = first.LineNumber;
		int to = last.LineNumber;
		if (from > to)
		{
			int tmp = from;
			from = to;
			to = tmp;
		}

		var result = new List<string>();
		for (int i = from; i <= to; i++)
		{
			var line = first.cache.GetLine(i);
			var instruction = line?.Instruction;
			if (instruction != null)
			{
				// "X8" pads to at least eight hex digits, and longer addresses print in full; a
				// line with no address gets question marks. A line at 0x401000 with mnemonic mov
				// copies as "0x00401000: mov" followed by its operand text.
				string address = line.Address?.ToString("X8") ?? "????????";
				result.Add("0x" + address + ": " + instruction.Mnemonic + " " + instruction.OperandText);
			}
		}

		if (result.Count > 0)
			output.Text = string.Join(Environment.NewLine, result.ToArray());
	}

	/// <summary>
	/// Turns a token-relative position into an index in the line text. A column starting at 4 with
	/// offset 2 gives index 6, and the identifier covering that index is returned.
	/// </summary>
	public static string GetSymbolAt(CharPosition position)
	{
		var line = position.Line as DisassemblyLine;
		if (line != null)
		{
			var column = position.Element as LineModel.ColumnNode;
			if (column != null && column.StartOffset >= 0)
			{
				int index = column.StartOffset + position.Offset;
				return line.GetWordAt(index);
			}
		}
		return null;
	}

	/// <summary>
	/// True only for disassembly lines that already hold an instruction.
	/// </summary>
	internal static bool IsLine(IInstructionNode node)
	{
		var line = node as DisassemblyLine;
		return line != null && line.Instruction != null;
	}

	/// <summary>
	/// Adapts the view to the editor's scroll interfaces. Position is only stored and the range is
	/// fixed; what is shown is driven by the loader's current line, which FirstVisibleLine returns.
	/// </summary>
	private class ViewportScroller : IScrollable, IAnchorable
	{
		private DisassemblyView m_View;
		private double m_Offset;
		private string m_Label;

		public ViewportScroller(DisassemblyView view)
		{
			m_View = view;
		}

		public double MaxValue
		{
			get { return MaxScrollValue; }
		}

		public bool IsAtStart
		{
			get { return m_Offset == 0d; }
		}

		public double Position
		{
			get { return m_Offset; }
			set
			{
				if (value == m_Offset)
					return;
				m_Offset = value;
			}
		}

		public IInstructionNode FirstVisibleLine
		{
			get { return m_View.m_Loader.CurrentLine; }
		}

		public string Label
		{
			get { return m_Label; }
			set { m_Label = value; }
		}

		public void ApplySettings(SteppedRange settings)
		{
		}

		/// <summary>
		/// Unlike IncrementalScroll, this has no step limit and does not stop at unloaded lines; it
		/// does nothing when start is not a disassembly line.
		/// </summary>
		public void MoveBy(IInstructionNode start, int count)
		{
			var line = DisassemblyLine.AsLine(start);
			if (line != null)
			{
				for (; count != 0; count -= Math.Sign(count))
				{
					var next = line.Neighbor(count > 0);
					if (next == null)
						break;
					line = next;
				}
				m_View.m_Loader.CurrentLine = line;
			}
		}

		/// <summary>
		/// Marks the request handled and converts it to a line count through TakeLines(30).
		/// IncrementalScroll then clamps that count and moves the current line.
		/// </summary>
		public void HandleScrollBarFilter(Dravidor.GUI.Portable.AdvancedEditor.ScrollBarActionEventArgs request)
		{
			if (request == null)
				return;
			request.Handled = true;
			m_View.IncrementalScroll(request.TakeLines(30));
		}
	}

	private class LineCache
	{
		private DisassemblyLine m_Head;
		private ILoadRequest m_Request;
		private bool m_Loaded;
		private int m_FirstLoaded;
		private int m_LastLoaded;
		private bool m_SelectHeadOnLoad;

		public DisassemblyLine Head
		{
			get { return m_Head; }
			private set { m_Head = value; }
		}

		public int Generation = 1;
		public readonly List<DisassemblyLine> Backward = new List<DisassemblyLine>();
		public readonly List<DisassemblyLine> Forward = new List<DisassemblyLine>();

		public LineCache(DisassemblyView view, ILoadRequest request, bool selectHeadOnLoad)
		{
			Head = new DisassemblyLine(view, this, 0);
			m_Request = request;
			m_SelectHeadOnLoad = selectHeadOnLoad;
		}

		/// <summary>
		/// Creates empty lines as needed, so every number returns a line. GetLine(-3) with an empty
		/// Backward list adds lines -1, -2 and -3 and returns Backward[2].
		/// </summary>
		public DisassemblyLine GetLine(int lineNumber)
		{
			if (lineNumber == 0)
				return Head;

			if (lineNumber > 0)
			{
				int index = lineNumber - 1;
				while (Forward.Count <= index)
					Forward.Add(new DisassemblyLine(Head.owner, this, Forward.Count + 1));
				return Forward[index];
			}

			int backIndex = -lineNumber - 1;
			while (Backward.Count <= backIndex)
				Backward.Add(new DisassemblyLine(Head.owner, this, -(Backward.Count + 1)));
			return Backward[backIndex];
		}

		public Instruction RequireInstruction(int lineNumber)
		{
			// Throws when the line holds no instruction, so a missing-range request is always
			// anchored on a loaded instruction.
			return GetLine(lineNumber).Instruction ?? throw new Exception(string.Format("Line {0} not loaded", lineNumber));
		}

		public LineRange GetMissingRange(int first, int last)
		{
			if (!m_Loaded)
				return new LineRange(m_Request, Math.Max(1, last + 1), FetchDirection.AfterAnchorIncludingAnchor);
			if (first < m_FirstLoaded)
				return new LineRange(RequireInstruction(m_FirstLoaded)?.ToLoadRequest(), m_FirstLoaded - first, FetchDirection.BeforeAnchor);
			if (last > m_LastLoaded)
				return new LineRange(RequireInstruction(m_LastLoaded)?.ToLoadRequest(), last - m_LastLoaded, FetchDirection.AfterAnchor);
			return default(LineRange);
		}

		public bool FillLines(FetchDirection direction, Instruction[] instructions, out DisassemblyLine anchor)
		{
			bool changed = false;
			anchor = null;
			if (!m_Loaded)
			{
				if (direction != FetchDirection.AfterAnchorIncludingAnchor)
					throw new Exception("Initial fetch must be AfterAnchorIncludingAnchor");

				for (int i = 0; i < instructions.Length; i++)
				{
					if (instructions[i] == null)
						break;
					if (GetLine(i).SetInstruction(instructions[i]))
						changed = true;
					m_LastLoaded = i;
				}
				m_Loaded = true;
				m_FirstLoaded = 0;
				if (m_SelectHeadOnLoad)
				{
					m_SelectHeadOnLoad = false;
					anchor = Head;
				}
			}
			else if (direction == FetchDirection.BeforeAnchor)
			{
				for (int i = 0; i < instructions.Length; i++)
				{
					// Results before the anchor arrive in address order and are placed from the
					// last entry backward. With m_FirstLoaded 0 and [a, b, c], c goes to line -1,
					// b to -2 and a to -3.
					var instruction = instructions[instructions.Length - 1 - i];
					if (instruction == null)
						break;
					if (GetLine(--m_FirstLoaded).SetInstruction(instruction))
						changed = true;
				}
			}
			else if (direction == FetchDirection.AfterAnchor)
			{
				for (int i = 0; i < instructions.Length; i++)
				{
					if (instructions[i] == null)
						break;
					if (GetLine(++m_LastLoaded).SetInstruction(instructions[i]))
						changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// Yields every created line in ascending line number: the most negative backward line
		/// first, then Head, then the forward lines.
		/// </summary>
		public IEnumerable<DisassemblyLine> EnumerateLines()
		{
			for (int i = Backward.Count - 1; i >= 0; i--)
				yield return Backward[i];

			yield return Head;

			foreach (var line in Forward)
				yield return line;
		}

		/// <summary>
		/// Scans only lines that already exist and returns the first whose instruction has the same
		/// linear address; returns null for a null address or no match.
		/// </summary>
		public DisassemblyLine FindByAddress(ILinearAddress address)
		{
			if (address == null)
				return null;

			foreach (var line in EnumerateLines())
			{
				if (line.Instruction?.AddressInfo?.LinearAddress == address.LinearAddress)
					return line;
			}
			return null;
		}

		public void Reset(DisassemblyLine[] lines, int headIndex, ILinearAddress address)
		{
			Backward.Clear();
			Forward.Clear();
			Head = lines[headIndex];
			m_Request = new ILoadRequest.DwordAddress(address.LinearAddress);
			m_SelectHeadOnLoad = false;

			for (int i = 0; i < lines.Length; i++)
			{
				int lineNumber = i - headIndex;
				lines[i].SetLineNumber(lineNumber);
				if (lineNumber < 0)
					Backward.Add(lines[i]);
				else if (lineNumber > 0)
					Forward.Add(lines[i]);
			}

			Backward.Reverse();
			m_Loaded = false;
			m_FirstLoaded = m_LastLoaded = 0;
		}

		/// <summary>
		/// True if any line in first..last holds an instruction; an empty range gives false. Lines
		/// in the range are created as a side effect.
		/// </summary>
		public bool HasLoadedLines(int first, int last)
		{
			for (int i = first; i <= last; i++)
			{
				if (GetLine(i).Instruction != null)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Collects the unbroken run of loaded instructions around center. after runs from center
		/// downward in the listing; before runs from center-1 upward, so its nearest instruction
		/// comes first. A center outside the range gives two empty arrays.
		/// </summary>
		public InstructionSlice SliceLines(int first, int last, int center)
		{
			if (center < first || center > last)
				return new InstructionSlice(new Instruction[0], new Instruction[0]);

			var before = new List<Instruction>();
			var after = new List<Instruction>();
			for (int i = center; i <= last; i++)
			{
				var instruction = GetLine(i).Instruction;
				if (instruction == null)
					break;
				after.Add(instruction);
			}
			for (int i = center - 1; i >= first; i--)
			{
				var instruction = GetLine(i).Instruction;
				if (instruction == null)
					break;
				before.Add(instruction);
			}
			return new InstructionSlice(before.ToArray(), after.ToArray());
		}
	}

	private partial class DisassemblyLine : LineModel.CollectionItem, ISelectableLine
	{
		public readonly DisassemblyView owner;
		public readonly LineCache cache;

		private int m_LineNumber;
		private string m_Text;
		private Instruction m_Instruction;
		private InstructionLocation? m_Location;

		public int LineNumber
		{
			get { return m_LineNumber; }
			private set { m_LineNumber = value; }
		}

		public string Text
		{
			get { return m_Text; }
			private set { m_Text = value; }
		}

		public Instruction Instruction
		{
			get { return m_Instruction; }
			private set { m_Instruction = value; }
		}

		protected List<TokenMark> m_Tokens;

		/// <summary>
		/// Always stores the instruction but rebuilds the tokens only when the displayed text
		/// changes. The return value tells FillLines whether a repaint is needed. The whole text is
		/// passed to the tokenizer as one token.
		/// </summary>
		public bool SetInstruction(Instruction instruction)
		{
			Instruction = instruction;
			string text = instruction.Mnemonic + " " + instruction.OperandText;
			if (text == Text)
				return false;

			Text = text;
			m_Tokens.Clear();
			var builder = new DocumentRenderer.TokenBuilder(owner.m_Host, this, 16);
			foreach (var token in DocumentRenderer.DefaultTokenizer.Split(new SingleItemList2<ZalmeZa.Editor.LineToken>(new ZalmeZa.Editor.LineToken(null, 0, Text.Length, Text)), Text))
				m_Tokens.Add(builder.CreateToken(token.Kind, token.GetText(Text)));
			return true;
		}

		public override IList<TokenMark> GetElements()
		{
			return m_Tokens;
		}

		public static DisassemblyLine AsLine(IInstructionNode node)
		{
			return node as DisassemblyLine;
		}

		/// <summary>
		/// Unloaded lines show the dotted placeholder from FormatAddress.
		/// </summary>
		public override string DisplayNumber
		{
			get { return owner.FormatAddress(Instruction?.Address); }
		}

		public ulong? Address
		{
			get { return Instruction?.Address; }
		}

		public InstructionLocation? Location
		{
			get { return m_Location; }
			private set { m_Location = value; }
		}

		/// <summary>
		/// True for loaded lines whose location was never set. Because SetLocationInfo stores even
		/// a default location, each line is asked about at most once.
		/// </summary>
		public bool NeedsLocation
		{
			get
			{
				if (Instruction != null)
					return !Location.HasValue;
				return false;
			}
		}

		/// <summary>
		/// Goes through GetLine, so the neighbor line is created if it does not yet exist.
		/// </summary>
		public DisassemblyLine Neighbor(bool forward)
		{
			int lineNumber = forward ? LineNumber + 1 : LineNumber - 1;
			return cache.GetLine(lineNumber);
		}

		public override string ToString()
		{
			return DisplayText;
		}

		/// <summary>
		/// Makes this line the cache head by renumbering every existing line around it, and uses
		/// its address as the cache's new request. Lines without address info are left as they are.
		/// </summary>
		public void Select()
		{
			var address = Instruction?.AddressInfo;
			if (address == null)
				return;

			var lines = cache.EnumerateLines().ToArray();
			int index = -1;
			for (int i = 0; i < lines.Length; i++)
			{
				if (ReferenceEquals(lines[i], this))
				{
					index = i;
					break;
				}
			}
			if (index < 0)
				return;

			cache.Reset(lines, index, address);
		}

		internal void SetLocationInfo(InstructionLocation location)
		{
			Location = location;
		}

		/// <summary>
		/// Grows from index in both directions over identifier characters. In "mov eax, ebx", index
		/// 5 gives start 4 and end 6, returning "eax"; a non-identifier character at index gives
		/// null.
		/// </summary>
		internal string GetWordAt(int index)
		{
			string text = Text;
			if (text == null || index < 0 || index >= text.Length)
				return null;
			if (!Lexer2.IsIdentifierChar(text[index]))
				return null;

			int start = index;
			while (start > 0 && Lexer2.IsIdentifierChar(text[start - 1]))
				start--;

			int end = index;
			while (end < text.Length - 1 && Lexer2.IsIdentifierChar(text[end + 1]))
				end++;

			return text.Substring(start, end - start + 1);
		}
	}

	public record struct InstructionInfo(Instruction Instruction, InstructionLocation? Details);

	/// <summary>
	/// Points at the token with a fixed index on whatever line it is resolved against, at offset 0;
	/// it resolves to null when that line has fewer tokens.
	/// </summary>
	private class LineIndexLocator : ILocator
	{
		private int m_Index;

		public LineIndexLocator(int index)
		{
			m_Index = index;
		}

		public CharPosition? Resolve(IInstructionNode node)
		{
			var item = node as LineModel.CollectionItem;
			if (item != null)
			{
				var operands = item.GetElements();
				if (m_Index < operands.Count)
					return new CharPosition(node, operands[m_Index], 0);
			}
			return null;
		}
	}

	/// <summary>
	/// Runs at most one asynchronous operation at a time in m_PendingTask, and starting a new one
	/// cancels the old. m_LoadFailed blocks further fetches until CurrentLine is assigned or Reset
	/// runs. m_FocusLine and m_ReportedCount make sure the neighborhood is reported only when it
	/// grows. m_LoadDepth is above zero while Load is running.
	/// </summary>
	private class DisassemblyLoader
	{
		private readonly DisassemblyView m_View;
		public readonly ILoadSource Source;
		private readonly UiDispatcher m_Dispatcher;
		private SelectionState m_State;
		private DisassemblyLine m_CurrentLine;
		private ILoadTask m_PendingTask;
		private bool m_LoadFailed;
		private DisassemblyLine m_FocusLine;
		private int m_ReportedCount;
		private int m_LoadDepth;

		public DisassemblyLine CurrentLine
		{
			get { return m_CurrentLine; }
			set
			{
				m_CurrentLine = value;
				m_LoadFailed = false;
			}
		}

		private LocationQueryFlags m_LocationFlags = LocationQueryFlags.SourceLine | LocationQueryFlags.Function;

		public DisassemblyLoader(DisassemblyView view, ILoadSource source, UiDispatcher dispatcher)
		{
			m_View = view;
			Source = source;
			m_Dispatcher = dispatcher;
		}

		/// <summary>
		/// Subscribes to status changes, shows the task's status, and completes at once when a
		/// result is already there. Synchronous completion runs the callback, which may itself
		/// start the next task, so the handler is detached afterwards. A null task only clears the
		/// status.
		/// </summary>
		private void StartTask(ILoadTask task)
		{
			m_PendingTask?.Cancel();
			m_PendingTask = task;
			if (task != null)
			{
				task.Task.PropertyChanged += OnTaskPropertyChanged;
				m_View.m_Host.ShowStatus(task.Task.StatusMessage);
				if (task.TryComplete())
				{
					task.Task.PropertyChanged -= OnTaskPropertyChanged;
					if (m_PendingTask == task)
					{
						m_PendingTask = null;
						m_View.m_Host.ShowStatus(null);
						return;
					}
				}
			}
			else
				m_View.m_Host.ShowStatus(null);
		}

		/// <summary>
		/// Only the current pending task may update the status, so a superseded task cannot
		/// overwrite it.
		/// </summary>
		private void OnTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "StatusMessage")
			{
				var task = sender as IRunningTask;
				if (task != null)
				{
					if (m_PendingTask?.Task == task)
						m_View.m_Host.ShowStatus(task.StatusMessage);
				}
			}
		}

		/// <summary>
		/// m_LoadDepth tells OnFetched that a synchronous completion is running inside Load, so it
		/// posts the repaint instead of invalidating during this call.
		/// </summary>
		public void Load(SelectionState state)
		{
			try
			{
				m_LoadDepth++;
				m_State = state;
				FetchMissingLines();
				m_View.m_Host.UpdateSelection(state.Range);
			}
			finally
			{
				m_LoadDepth--;
			}
		}

		/// <summary>
		/// Both visible ends must be disassembly lines in the same cache; otherwise first and last
		/// are -1 and the result is null, so no fetch starts.
		/// </summary>
		private LineCache GetVisibleRange(out int first, out int last)
		{
			var state = m_State;
			var firstLine = DisassemblyLine.AsLine(state.FirstLine);
			var lastLine = DisassemblyLine.AsLine(state.LastLine);
			if (firstLine == null || lastLine == null)
			{
				first = last = -1;
				return null;
			}
			if (firstLine.cache != lastLine.cache)
			{
				first = last = -1;
				return null;
			}
			first = firstLine.LineNumber;
			last = lastLine.LineNumber;
			return firstLine.cache;
		}

		/// <summary>
		/// Each call starts at most one request: missing instructions first, and location lookups
		/// only when nothing is missing.
		/// </summary>
		private void FetchMissingLines()
		{
			if (m_PendingTask != null || Source.IsUnavailable)
				return;
			if (m_LoadFailed)
				return;

			int first, last;
			var cache = GetVisibleRange(out first, out last);
			if (cache == null)
				return;

			// The neighborhood around the focus line is sent to the host only when more
			// instructions are known than were last reported.
			if (m_FocusLine?.cache == cache)
			{
				var slice = cache.SliceLines(first, last, m_FocusLine.LineNumber);
				if (slice.Count > m_ReportedCount)
				{
					m_ReportedCount = slice.Count;
					m_View.m_Host.ShowNeighborhood(slice);
				}
			}

			// The placeholder shows while none of the visible lines has an instruction yet.
			m_View.m_Host.SetPlaceholderVisible(!cache.HasLoadedLines(first, last));
			var range = cache.GetMissingRange(first, last);
			if (range.Request != null && range.Count > 0)
			{
				Track(Source.ReadInstructions(range), operation => OnFetched(cache, range, operation));
				return;
			}
			RequestLocations();
		}

		/// <summary>
		/// A non-empty result is merged into the cache. Changed text triggers a repaint, deferred
		/// to background priority while Load is on the stack. Unchanged lines go straight on to
		/// location lookups.
		/// </summary>
		private void OnFetched(LineCache cache, LineRange range, IAsyncOperation<ArrayHolder> operation)
		{
			if (operation.Result?.Items?.Length > 0)
			{
				DisassemblyLine anchor;
				bool changed = cache.FillLines(range.Direction, operation.Result?.Items, out anchor);
				if (anchor != null)
					SetFocusLine(anchor);

				if (changed)
				{
					if (m_LoadDepth > 0)
					{
						m_Dispatcher.InvokeAsync(() => m_View.m_Host.Invalidate(false), DispatchPriority.Background);
						return;
					}
					m_View.m_Host.Invalidate(false);
					return;
				}
				RequestLocations();
				return;
			}

			// With the flag set, FetchMissingLines does nothing until CurrentLine is assigned or
			// Reset runs. The exception is shown as status when completion comes through a state
			// change, and is swallowed when it completes synchronously.
			m_LoadFailed = true;
			throw new Exception("Could not read any disassembly instructions");
		}

		private void RequestLocations()
		{
			if (m_PendingTask != null || Source.IsUnavailable)
				return;

			int first, last;
			var cache = GetVisibleRange(out first, out last);
			if (cache == null || last < first)
				return;

			var lines = Enumerable.Range(first, last - first + 1)
				.Select(i => cache.GetLine(i))
				.SkipWhile(l => !l.NeedsLocation)
				.TakeWhile(l => l.NeedsLocation)
				.ToArray();

			if (lines.Length != 0)
			{
				var instructions = DataExtensions.ArraySelect(lines, l => l.Instruction);
				Track(Source.ResolveLocations(instructions, m_LocationFlags), operation => OnLocationsRead(lines, instructions, operation));
			}
		}

		/// <summary>
		/// Every requested line receives a location, a default one when the result or its entry is
		/// missing, so these lines are not requested again.
		/// </summary>
		private void OnLocationsRead(DisassemblyLine[] lines, Instruction[] instructions, IAsyncOperation<InstructionLocation[]> operation)
		{
			var locations = operation.Result;
			for (int i = 0; i < instructions.Length; i++)
			{
				var line = lines[i];
				InstructionLocation location;
				if (locations == null)
					location = default(InstructionLocation);
				else
					location = DataExtensions.TryGet<InstructionLocation>(locations, i);
				line.SetLocationInfo(location);
			}
			m_View.m_Host.Invalidate(false);
		}

		/// <summary>
		/// A null operation starts nothing and returns false, which lets Reset fall back to
		/// building a fresh cache.
		/// </summary>
		private bool Track<TResult>(IAsyncOperation<TResult> operation, Action<IAsyncOperation<TResult>> callback) where TResult : class
		{
			if (operation == null)
				return false;

			StartTask(new CallbackLoad<TResult>(this, operation, callback));
			return true;
		}

		/// <summary>
		/// With an existing current line, the source first locates the request address so a line
		/// already in the cache can be reused in OnLocated. Otherwise a new cache is built, its
		/// head becomes current and the view is fully invalidated.
		/// </summary>
		internal void Reset(ILoadRequest request, bool selectAnchor)
		{
			m_LoadFailed = false;
			if (selectAnchor)
				SetFocusLine(null);

			if (CurrentLine != null && Track(Source.Fetch(request, false), operation => OnLocated(request, selectAnchor, operation)))
				return;

			CurrentLine = new LineCache(m_View, request, selectAnchor).Head;
			m_View.m_Host.Invalidate(true);
		}

		/// <summary>
		/// A found line is renumbered to head, focused and given the caret. An address with no
		/// matching line builds a fresh cache, and a null address throws.
		/// </summary>
		private void OnLocated(ILoadRequest request, bool selectAnchor, IAsyncOperation<ILinearAddress> operation)
		{
			var address = operation.Result;
			if (address != null)
			{
				var line = CurrentLine?.cache?.FindByAddress(address);
				if (line != null)
				{
					SetFocusLine(line);
					line.Select();
					m_View.m_Host.CaretPosition = new CharPosition(line, null, 0);
					m_View.m_Host.Invalidate(false);
					return;
				}
			}
			else
				throw new Exception("Failed to read disassembly");

			CurrentLine = new LineCache(m_View, request, selectAnchor).Head;
			m_View.m_Host.Invalidate(true);
		}

		/// <summary>
		/// Resetting the count makes the next slice around the new focus line be reported.
		/// </summary>
		private void SetFocusLine(DisassemblyLine line)
		{
			m_FocusLine = line;
			m_ReportedCount = 0;
		}

		/// <summary>
		/// Wraps an asynchronous operation as the loader's pending task. Completion runs either at
		/// once in TryComplete or later from the operation's StateChanged event.
		/// </summary>
		private abstract class PendingLoad<TResult> : ILoadTask where TResult : class
		{
			protected readonly DisassemblyLoader m_Loader;
			protected readonly IAsyncOperation<TResult> m_Operation;

			protected abstract void Complete();

			public IRunningTask Task
			{
				get { return m_Operation; }
			}

			protected PendingLoad(DisassemblyLoader loader, IAsyncOperation<TResult> operation)
			{
				m_Loader = loader;
				m_Operation = operation;
			}

			/// <summary>
			/// Exceptions thrown while cancelling are ignored.
			/// </summary>
			public void Cancel()
			{
				try
				{
					m_Operation.Cancel();
				}
				catch
				{
				}
			}

			/// <summary>
			/// A non-null result counts as finished, and Complete runs now with its exceptions
			/// swallowed; otherwise completion waits for StateChanged.
			/// </summary>
			public bool TryComplete()
			{
				if (m_Operation.Result != null)
				{
					try
					{
						Complete();
					}
					catch
					{
					}
					return true;
				}

				m_Operation.StateChanged += OnStateChanged;
				return false;
			}

			/// <summary>
			/// Superseded tasks are ignored. The pending slot is cleared before Complete so the
			/// callback can start the next task, and exceptions are shown as status.
			/// </summary>
			private void OnStateChanged(object sender, EventArgs e)
			{
				if (m_Loader.m_PendingTask != this)
					return;

				m_Loader.m_PendingTask = null;
				m_Loader.m_View.m_Host.ShowStatus(null);
				try
				{
					Complete();
				}
				catch (Exception ex)
				{
					m_Loader.m_View.m_Host.ShowStatus(new StatusReport(ex));
				}
			}
		}

		private class CallbackLoad<TResult> : PendingLoad<TResult> where TResult : class
		{
			private readonly Action<IAsyncOperation<TResult>> m_Callback;

			public CallbackLoad(DisassemblyLoader loader, IAsyncOperation<TResult> operation, Action<IAsyncOperation<TResult>> callback)
				: base(loader, operation)
			{
				m_Callback = callback;
			}

			/// <summary>
			/// Clears the pending slot only if this is still the current task, then hands the
			/// operation to the callback.
			/// </summary>
			protected override void Complete()
			{
				if (m_Loader.m_PendingTask == this)
				{
					m_Loader.m_PendingTask = null;
					m_Loader.m_View.m_Host.ShowStatus(null);
				}
				m_Callback(m_Operation);
			}
		}

		private interface ILoadTask
		{
			bool TryComplete();
			void Cancel();
			IRunningTask Task { get; }
		}
	}
}
