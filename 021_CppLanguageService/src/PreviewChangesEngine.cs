/*
 * Drives a rename-preview dialog: it supplies the texts, a tree of reference groups, files and
 * single references, and a preview text view of the selected file. `GetRootChangesList` wraps each
 * `ReferenceGroup` in a `RootGroupItem`; the list classes answer tree queries by index into
 * `IPreviewItem` arrays whose children are built lazily and cached. Selecting or toggling an item
 * calls back into `ShowFile`, `HighlightMarker` and `RefreshChange`. These share the loaded file
 * name, the last preview view, the created markers and the highlighted marker. `ApplyChanges`
 * hands the new name and the current check states to `ApplyRenames`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ReferenceChange = RenameReferences.ReferenceChange;
using MarkerHandle = RenameReferences.MarkerHandle;
using ReferenceGroup = RenameReferences.ReferenceGroup;

class PreviewChangesEngine : IVsPreviewChangesEngine, IVsTextMarkerClient
{
	/// <summary>
	/// Marker types for ordinary references and for the one highlighted reference;
	/// `HighlightMarker` switches markers between them.
	/// </summary>
	const int MarkerTypeReference = 34;
	const int MarkerTypeSelectedReference = 33;

	RenameReferences m_Result;
	readonly string m_OriginalFullName;
	readonly string m_OldName;
	readonly string m_NewName;
	readonly BackendOwner m_Backend;
	readonly CppLanguageServiceObject m_LSO;
	public readonly CppProjectEngine.Interfaces.ILanguageServiceImageList imageList;
	/// <summary>
	/// File whose contents are currently in the preview buffer. `ShowFile` reloads only when a
	/// different file is asked for or `force` is set.
	/// </summary>
	string m_OpenFileInMarkerMode;
	/// <summary>
	/// Last view given to `ShowFile`. `RefreshChange` does nothing while this is null.
	/// </summary>
	IVsTextView m_MarkerInitializedView;

	/// <summary>
	/// References that got a marker in the currently loaded file. They are invalidated and cleared
	/// on every reload.
	/// </summary>
	List<ReferenceChange> m_Markers = new List<ReferenceChange>();

	public PreviewChangesEngine(CppProjectEngine.Interfaces.PreviewChangesRequest rq, CppLanguageServiceObject lso)
	{
		m_Result = rq.References;
		m_OriginalFullName = rq.OldUserFriendlyName;
		m_OldName = rq.OldShortName;
		this.m_NewName = rq.NewShortName;
		m_Backend = rq.Backend;
		m_LSO = lso;
		imageList = lso.ServiceWrapper.Images;
	}

	/// <summary>
	/// Descends while the array holds exactly one group item. Example: a single group whose
	/// children are three file items returns those three items, so the tree does not start with a
	/// lone node. Null is returned as is.
	/// </summary>
	static IPreviewItem[] CollapseRoot(IPreviewItem[] a)
	{
		while (a != null)
		{
			if (a == null || a.Length != 1 || !(a[0] is IGroupItem))
				break;
			a = (a[0] as IGroupItem).Children;
		}
		return a;
	}

	#region IVsPreviewChangesEngine Members

	public int ApplyChanges()
	{
		try
		{
			// The counter is raised only while `ApplyRenames` runs, and the `finally` block lowers
			// it again even if the rename throws.
			System.Threading.Interlocked.Increment(ref m_Backend.Engine.Worker.m_NumRenameCalls);

			m_Result.ApplyRenames(m_Backend.Engine, m_NewName);
		}
		finally
		{
			System.Threading.Interlocked.Decrement(ref m_Backend.Engine.Worker.m_NumRenameCalls);
		}
		return VSConstants.S_OK;
	}

	public int GetConfirmation(out string confirmation)
	{
		confirmation = "Rename";
		return VSConstants.S_OK;
	}

	public int GetDescription(out string description)
	{
		description = string.Format("Rename '{0}' to '{1}'", m_OriginalFullName, m_NewName);
		return VSConstants.S_OK;
	}

	public int GetHelpContext(out string helpContext)
	{
		helpContext = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetRootChangesList(out object newRoot)
	{
		// Every nested list built from this root gets the same image list handle.
		newRoot = new RootItemList(CollapseRoot(DelegateHelpers.Map(m_Result.Files.ToArray(), new DelegateHelpers.Converter<ReferenceGroup, IPreviewItem>(ConvertToRoot))), imageList.RawHandle);
		return VSConstants.S_OK;
	}

	public int GetTextViewDescription(out string description)
	{
		description = "&Preview Code Changes:";
		return VSConstants.S_OK;
	}

	public int GetTitle(out string title)
	{
		title = string.Format("Rename '{0}' to '{1}'", m_OldName, m_NewName);
		return VSConstants.S_OK;
	}

	public int GetWarning(out string warningText, out int showWarning)
	{
		// A nonzero count of references whose names do not match produces the warning text; zero
		// yields no warning.
		if (m_Result.NumRemainingromRefs() != 0)
		{
			warningText = string.Format("Found {0} references with mismatching names that will not be automatically renamed. Please review them carefully before committing the rename.", m_Result.NumRemainingromRefs());
			showWarning = 2;
			return VSConstants.S_OK;
		}

		warningText = null;
		showWarning = 0;
		return VSConstants.S_OK;
	}
	#endregion

	/// <summary>
	/// A null marker maps to a null handle. When unwrapping, any handle that is not a
	/// `MarkerWrapper` yields null.
	/// </summary>
	private static MarkerHandle WrapMarker(IVsTextLineMarker m)
	{
		if (m != null)
			return new MarkerWrapper(m);
		return null;
	}

	private static IVsTextLineMarker UnwrapMarker(MarkerHandle m)
	{
		return (m as MarkerWrapper)?.marker;
	}

	/// <summary>
	/// Loads the file's backend contents into the preview buffer, recreates a marker per reference,
	/// and writes the new name over every checked, compatible reference.
	/// </summary>
	internal void ShowFile(IVsTextView v, string file, bool force = false)
	{
		m_MarkerInitializedView = v;

		if (m_OpenFileInMarkerMode != file || force)
		{
			foreach (var m in m_Markers)
				DisposableHelpers.SafeDispose(ref m.Marker);

			m_Markers.Clear();

			var update = m_Backend.Engine.FindOrCreateClient(file);
			if (update == null)
				throw new Exception("Cannot fetch contents for " + file);

			if (ErrorHandler.Failed(v.GetBuffer(out var buffer)) || buffer == null)
				throw new Exception("Cannot get IVsTextLines for refactoring view");

			// Replaces the whole buffer from (0,0) to the end of the last line. Example: three
			// lines with a last line of length 10 gives the range (0,0)–(2,10).
			buffer.GetLineCount(out var nLines);
			buffer.GetLengthOfLine(nLines - 1, out var nLastCharIdx);
			TextLinesExtensions.ReplaceText(buffer, new ZalmeZa.Editor.Coordinates.SourceCoordinates(0, 0), new ZalmeZa.Editor.Coordinates.SourceCoordinates(nLines - 1, nLastCharIdx), update.Contents);

			// Recorded only after the contents are replaced, so an exception above leaves the old
			// name and the next call tries again.
			m_OpenFileInMarkerMode = file;

			if (m_Result.Markers.TryGetValue(file, out var markers))
			{
				foreach (var m in markers)
				{
					var marker = new IVsTextLineMarker[1];
					// Each marker is a single-line span from `iBegIndex` of length `len`. A
					// reference whose marker fails to be created keeps no marker and is left out
					// of `m_Markers`.
					if (ErrorHandler.Succeeded(buffer.CreateLineMarker(MarkerTypeReference, m.Region.iBegLine, m.Region.iBegIndex, m.Region.iBegLine, m.Region.iBegIndex + m.Region.len, this, marker)))
					{
						if (marker[0] != null)
						{
							m.Marker = WrapMarker(marker[0]);
							m_Markers.Add(m);
						}
					}
				}

				// Walks backwards so that, for references ordered by position, rewriting one does
				// not shift the columns of those still to be rewritten.
				for (int i = markers.Count - 1; i >= 0; i--)
				{
					var m = markers[i];
					if (m.IsChecked && !m.IsIncompatibleName)
						v.ReplaceTextOnLine(m.Region.iBegLine, m.Region.iBegIndex, m.Region.len, m_NewName, m_NewName.Length);
				}
			}

			// The previously highlighted marker belonged to the replaced contents, so it is
			// forgotten before the buffer gets this language service's ID.
			m_InsertionMarker = null;
			var clientGuid = typeof(CppLanguageServiceObject).GUID;
			buffer.SetLanguageServiceID(ref clientGuid);
		}
	}

	#region IVsTextMarkerClient Members

	public int ExecMarkerCommand(IVsTextMarker marker, int iItem)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetMarkerCommandInfo(IVsTextMarker marker, int iItem, string[] text, uint[] flags)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetTipText(IVsTextMarker marker, string[] tipText = null)
	{
		return VSConstants.E_NOTIMPL;
	}

	public void MarkerInvalidated()
	{
	}

	public int OnAfterMarkerChange(IVsTextMarker marker)
	{
		return VSConstants.S_OK;
	}

	public void OnAfterSpanReload()
	{
	}

	public void OnBeforeBufferClose()
	{
	}

	public void OnBufferSave(string szFileName)
	{
	}
	#endregion

	private IVsTextLineMarker m_InsertionMarker;

	/// <summary>
	/// Moves the caret to the marker's current start and makes it the only highlighted one: the
	/// previous marker is set back to the ordinary type. Nothing changes if the span cannot be
	/// read.
	/// </summary>
	internal void HighlightMarker(IVsTextView view, MarkerHandle r)
	{
		var m = UnwrapMarker(r);
		if (m == null)
			return;

		var span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
		if (ErrorHandler.Succeeded(m.GetCurrentSpan(span)))
		{
			m_InsertionMarker?.SetType(MarkerTypeReference);
			view.SetCaretPos(span[0].iStartLine, span[0].iStartIndex);
			m.SetType(MarkerTypeSelectedReference);
			m_InsertionMarker = m;
		}
	}

	/// <summary>
	/// Updates the preview after a reference's check state flipped. A different file is loaded and
	/// the reference highlighted. In the same file, the text under the marker is swapped in place
	/// when it equals the name expected before the toggle. Any other case forces a full reload.
	/// </summary>
	internal void RefreshChange(string sFile, ReferenceChange rdr)
	{
		var v = m_MarkerInitializedView;
		if (v == null)
			return;

		if (sFile != m_OpenFileInMarkerMode)
		{
			ShowFile(v, sFile);
			HighlightMarker(v, rdr.Marker);
			return;
		}

		if (rdr.Marker != null)
		{
			var span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
			if (ErrorHandler.Succeeded(m_MarkerInitializedView.GetBuffer(out var buffer)) && buffer != null)
			{
				if (ErrorHandler.Succeeded(UnwrapMarker(rdr.Marker).GetCurrentSpan(span)))
				{
					// Example: old name `foo`, new name `bar`, reference just checked, so `foo` is
					// expected under the marker and `bar` is written. Unchecking reverses the
					// pair.
					var oldWidth = rdr.IsChecked ? m_OldName : m_NewName;
					var newWidth = rdr.IsChecked ? m_NewName : m_OldName;
					v.GetTextStream(span[0].iStartLine, span[0].iStartIndex, span[0].iEndLine, span[0].iEndIndex, out var oldText);
					if (oldText == oldWidth)
					{
						TextLinesExtensions.ReplaceText(buffer, new ZalmeZa.Editor.Coordinates.SourceCoordinates(span[0].iStartLine, span[0].iStartIndex), new ZalmeZa.Editor.Coordinates.SourceCoordinates(span[0].iEndLine, span[0].iEndIndex), newWidth);
						return;
					}
				}
			}
		}

		// Reached when the marker is missing, its span or buffer is unavailable, or the text under
		// it is not the expected name.
		ShowFile(v, sFile, true);
		HighlightMarker(v, rdr.Marker);
	}

	IPreviewItem ConvertToRoot(ReferenceGroup r)
	{
		return new RootGroupItem(this, r);
	}

	/// <summary>
	/// Shared index-based answers for the tree lists; each indexed method returns `E_INVALIDARG`
	/// for an index past the end of `items`.
	/// </summary>
	class ItemListBase
	{
		internal readonly IPreviewItem[] items;
		protected readonly IntPtr imageListHandle;

		public ItemListBase(IPreviewItem[] items, IntPtr imageListHandle)
		{
			this.items = items;
			this.imageListHandle = imageListHandle;
		}

		public int GetDisplayData(uint index, VSTREEDISPLAYDATA[] data)
		{
			if (index >= items.Length)
				return VSConstants.E_INVALIDARG;
			if (data == null || data.Length < 1)
				return VSConstants.E_POINTER;

			data[0].Image = data[0].SelectedImage = (ushort)items[index].ImageIndex;
			data[0].hImageList = imageListHandle;
			data[0].Mask = 0x0A;

			// Only items with a nonzero highlight length pass a selection range; group items
			// return the default pair and get none.
			var highlight = items[index].HighlightSpan;
			if (highlight.Value != 0)
			{
				data[0].ForceSelectStart = (ushort)highlight.Key;
				data[0].ForceSelectLength = (ushort)highlight.Value;
				data[0].Mask |= 0x80;
			}

			data[0].State = 0x10000u | ((uint)items[index].CheckState << 12);
			return VSConstants.S_OK;
		}

		public int GetExpandable(uint index, out int expandable)
		{
			if (index >= items.Length)
			{
				expandable = 0;
				return VSConstants.E_INVALIDARG;
			}
			expandable = items[index] is IGroupItem ? 1 : 0;
			return VSConstants.S_OK;
		}

		public int GetItemCount(out uint count)
		{
			count = (uint)items.Length;
			return VSConstants.S_OK;
		}

		public int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS options, out string text)
		{
			if (index >= items.Length)
			{
				text = null;
				return VSConstants.E_INVALIDARG;
			}
			text = items[index].Text;
			// Tabs in item text are shown as spaces.
			if (text != null)
				text = text.Replace('\t', ' ');
			return VSConstants.S_OK;
		}

		public int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE tipType, out string text)
		{
			if (index >= items.Length)
			{
				text = null;
				return VSConstants.E_INVALIDARG;
			}
			text = items[index].ToolTip;
			return VSConstants.S_OK;
		}

		public int OnClose(VSTREECLOSEACTIONS[] actions)
		{
			return VSConstants.S_OK;
		}

		public int OnRequestSource(uint index, object textView)
		{
			if (index >= items.Length || !(textView is IVsTextView))
				return VSConstants.E_INVALIDARG;

			items[index].ShowInView(textView as IVsTextView);
			return VSConstants.S_OK;
		}

		public int ToggleState(uint index, out uint refresh)
		{
			if (index >= items.Length)
			{
				refresh = 0;
				return VSConstants.E_INVALIDARG;
			}
			// The item performs the toggle, and its return value tells the tree which rows to
			// redraw.
			refresh = (uint)items[index].ToggleState2();
			return VSConstants.S_OK;
		}
	}

	class ExpandedItemList : ItemListBase, IVsSimplePreviewChangesList
	{
		public ExpandedItemList(IPreviewItem[] items, IntPtr imageListHandle)
			: base(items, imageListHandle)
		{
		}

		/// <summary>
		/// Finds the child by reference equality of the `Children` array. This works because group
		/// items cache `Children` and return the same array on every read.
		/// </summary>
		public int LocateExpandedList(IVsSimplePreviewChangesList child, out uint index)
		{
			if (!(child is ItemListBase))
			{
				index = uint.MaxValue;
				return VSConstants.E_INVALIDARG;
			}

			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] is IGroupItem && (items[i] as IGroupItem).Children == (child as ItemListBase).items)
				{
					index = (uint)i;
					return VSConstants.S_OK;
				}
			}

			index = uint.MaxValue;
			return VSConstants.E_INVALIDARG;
		}

		public int GetExpandedList(uint index, out int canRecurse, out IVsSimplePreviewChangesList list)
		{
			if (index >= items.Length)
			{
				canRecurse = 0;
				list = null;
				return VSConstants.E_INVALIDARG;
			}

			if (items[index] is IGroupItem)
			{
				canRecurse = 1;
				// Each expansion gets a new list object, but it shares the group's cached children
				// array.
				list = new ExpandedItemList((items[index] as IGroupItem).Children, imageListHandle);
				return VSConstants.S_OK;
			}

			canRecurse = 0;
			list = null;
			return VSConstants.E_INVALIDARG;
		}
	}

	/// <summary>
	/// The list handed to the dialog as the root. Its expansions are also `RootItemList` objects,
	/// so `LocateExpandedList` can match them.
	/// </summary>
	class RootItemList : ItemListBase, IVsPreviewChangesList, IVsLiteTreeList
	{
		public RootItemList(IPreviewItem[] items, IntPtr imageListHandle)
			: base(items, imageListHandle)
		{
		}

		public int GetExpandedList(uint index, out int canRecurse, out IVsLiteTreeList list)
		{
			if (index >= items.Length)
			{
				canRecurse = 0;
				list = null;
				return VSConstants.E_INVALIDARG;
			}

			if (items[index] is IGroupItem)
			{
				canRecurse = 1;
				list = new RootItemList((items[index] as IGroupItem).Children, imageListHandle);
				return VSConstants.S_OK;
			}

			canRecurse = 0;
			list = null;
			return VSConstants.E_INVALIDARG;
		}

		public int GetFlags(out uint flags)
		{
			flags = 0;
			return VSConstants.S_OK;
		}

		public int GetListChanges(ref uint count, VSTREELISTITEMCHANGE[] changes)
		{
			return VSConstants.E_FAIL;
		}

		public int GetText(uint index, VSTREETEXTOPTIONS options, out string text)
		{
			if (index >= items.Length)
			{
				text = null;
				return VSConstants.E_INVALIDARG;
			}
			text = items[index].Text;
			if (text != null)
				text = text.Replace('\t', ' ');
			return VSConstants.S_OK;
		}

		public int GetTipText(uint index, VSTREETOOLTIPTYPE tipType, out string text)
		{
			if (index >= items.Length)
			{
				text = null;
				return VSConstants.E_INVALIDARG;
			}
			text = items[index].ToolTip;
			return VSConstants.S_OK;
		}

		public int LocateExpandedList(IVsLiteTreeList child, out uint index)
		{
			if (!(child is ItemListBase))
			{
				index = uint.MaxValue;
				return VSConstants.E_INVALIDARG;
			}

			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] is IGroupItem && (items[i] as IGroupItem).Children == (child as ItemListBase).items)
				{
					index = (uint)i;
					return VSConstants.S_OK;
				}
			}

			index = uint.MaxValue;
			return VSConstants.E_INVALIDARG;
		}

		public int UpdateCounter(out uint currentUpdate, out uint changes)
		{
			currentUpdate = 0;
			changes = 0;
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// One tree row for a single reference, showing the reference region's text.
	/// </summary>
	class ChangeItem : IPreviewItem
	{
		PreviewChangesEngine m_Owner;
		ReferenceChange m_Change;
		string m_File;

		public ChangeItem(PreviewChangesEngine owner, ReferenceChange change, string file)
		{
			m_Owner = owner;
			m_Change = change;
			m_File = file;
		}

		public string Text
		{
			get { return m_Change.Region.Text; }
		}

		public string ToolTip
		{
			get { return m_Change.Region.Text; }
		}

		public int ImageIndex
		{
			get
			{
				IImageItem image = new KnownImage(m_Change.IsIncompatibleName ? KnownImageKind.Warning : KnownImageKind.Reference);
				return m_Owner.m_LSO.ServiceWrapper.Images.GetIndexOfKnownImage(image);
			}
		}

		/// <summary>
		/// References with incompatible names show no checkbox; the rest mirror `IsChecked`.
		/// </summary>
		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get
			{
				if (m_Change.IsIncompatibleName)
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;
				if (m_Change.IsChecked)
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked;
				return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked;
			}
		}

		public KeyValuePair<int, int> HighlightSpan
		{
			get { return new KeyValuePair<int, int>(m_Change.Region.iBegIndex, m_Change.Region.len); }
		}

		public void ShowInView(IVsTextView view)
		{
			m_Owner.ShowFile(view, m_File);
			m_Owner.HighlightMarker(view, m_Change.Marker);
		}

		public _VSTREESTATECHANGEREFRESH ToggleState2()
		{
			// Flips the flag that `ShowFile` and `ApplyChanges` read, then updates the preview
			// text to match.
			m_Change.IsChecked = !m_Change.IsChecked;
			m_Owner.RefreshChange(m_File, m_Change);
			return _VSTREESTATECHANGEREFRESH.TSCR_PARENTSCHILDREN;
		}
	}

	/// <summary>
	/// One file's references. Its children are built on first read and cached.
	/// </summary>
	class FileGroupItem : IPreviewItem, IGroupItem
	{
		PreviewChangesEngine m_Owner;
		KeyValuePair<string, List<ReferenceChange>> m_References;
		SymbolKind m_Kind;

		public FileGroupItem(PreviewChangesEngine owner, KeyValuePair<string, List<ReferenceChange>> references, SymbolKind kind)
		{
			m_Owner = owner;
			m_References = references;
			m_Kind = kind;
		}

		public string Text
		{
			get { return Path.GetFileName(FileSystemHelper.NormalizePath(m_References.Key)); }
		}

		public string ToolTip
		{
			get { return FileSystemHelper.NormalizePath(m_References.Key); }
		}

		public int ImageIndex
		{
			get
			{
				IImageItem image = new KnownImage(KnownImageKind.File);
				return m_Owner.m_LSO.ServiceWrapper.Images.GetIndexOfKnownImage(image);
			}
		}

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get { return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None; }
		}

		public KeyValuePair<int, int> HighlightSpan
		{
			get { return default(KeyValuePair<int, int>); }
		}

		public void ShowInView(IVsTextView view)
		{
			m_Owner.ShowFile(view, m_References.Key);
		}

		public _VSTREESTATECHANGEREFRESH ToggleState2()
		{
			return _VSTREESTATECHANGEREFRESH.TSCR_NONE;
		}

		IPreviewItem[] m_Children;

		public IPreviewItem[] Children
		{
			get
			{
				if (m_Children != null)
					return m_Children;
				// For macro and macro-argument symbols, references with incompatible names are
				// left out of the tree; for other kinds, every reference is listed.
				if (m_Kind == SymbolKind.Macro || m_Kind == SymbolKind.MacroArgument)
					return m_Children = DelegateHelpers.ToArray(DelegateHelpers.MapWhere<ReferenceChange, ChangeItem>(m_References.Value, new DelegateHelpers.Converter<ReferenceChange, ChangeItem>(CreateItem), r => !r.IsIncompatibleName));

				return m_Children = DelegateHelpers.Map(m_References.Value.ToArray(), new DelegateHelpers.Converter<ReferenceChange, ChangeItem>(CreateItem));
			}
		}

		ChangeItem CreateItem(ReferenceChange change)
		{
			return new ChangeItem(m_Owner, change, m_References.Key);
		}
	}

	/// <summary>
	/// One `ReferenceGroup`, with one `FileGroupItem` child per file entry, cached. Showing it
	/// loads the backend's main file.
	/// </summary>
	class RootGroupItem : IPreviewItem, IGroupItem
	{
		PreviewChangesEngine m_Owner;
		ReferenceGroup m_Group;

		public RootGroupItem(PreviewChangesEngine owner, ReferenceGroup group)
		{
			m_Owner = owner;
			m_Group = group;
		}

		public string Text
		{
			get { return m_Group.Name; }
		}

		public string ToolTip
		{
			get { return null; }
		}

		public int ImageIndex
		{
			get
			{
				IImageItem image = new CompletionOptions(m_Group.Kind, ImageOverlay.None);
				return m_Owner.m_LSO.ServiceWrapper.Images.GetIndexOfKnownImage(image);
			}
		}

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get { return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None; }
		}

		public KeyValuePair<int, int> HighlightSpan
		{
			get { return default(KeyValuePair<int, int>); }
		}

		public void ShowInView(IVsTextView view)
		{
			m_Owner.ShowFile(view, m_Owner.m_Backend.MainFile);
		}

		public _VSTREESTATECHANGEREFRESH ToggleState2()
		{
			return _VSTREESTATECHANGEREFRESH.TSCR_NONE;
		}

		IPreviewItem[] m_Children;

		public IPreviewItem[] Children
		{
			get
			{
				return m_Children ?? (m_Children = DelegateHelpers.Map(DelegateHelpers.ToArray(m_Group.FileReferences), new DelegateHelpers.Converter<KeyValuePair<string, List<ReferenceChange>>, FileGroupItem>(CreateFileItem)));
			}
		}

		FileGroupItem CreateFileItem(KeyValuePair<string, List<ReferenceChange>> references)
		{
			return new FileGroupItem(m_Owner, references, m_Group.Kind);
		}
	}

	/// <summary>
	/// Lets the reference data hold a marker without the text-manager type. Disposing it
	/// invalidates the marker.
	/// </summary>
	class MarkerWrapper : MarkerHandle, IDisposable
	{
		public readonly IVsTextLineMarker marker;

		public MarkerWrapper(IVsTextLineMarker marker)
		{
			this.marker = marker;
		}

		public void Dispose()
		{
			marker?.Invalidate();
		}
	}

	/// <summary>
	/// What the list classes ask of each row: display data, check state, preview behavior and
	/// toggling.
	/// </summary>
	interface IPreviewItem
	{
		string Text { get; }
		string ToolTip { get; }
		int ImageIndex { get; }
		__PREVIEWCHANGESITEMCHECKSTATE CheckState { get; }
		KeyValuePair<int, int> HighlightSpan { get; }
		void ShowInView(IVsTextView view);
		_VSTREESTATECHANGEREFRESH ToggleState2();
	}

	/// <summary>
	/// Implemented by rows that expand. `Children` must return the same array each time for
	/// `LocateExpandedList` to find it.
	/// </summary>
	interface IGroupItem
	{
		IPreviewItem[] Children { get; }
	}
}
