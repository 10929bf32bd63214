using System;
using System.Linq;
using CppProjectEngine.Settings;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The navigation bar of a code window showing a C/C++ file (EditorContext.CreateNavigationBar,
/// made again by DropdownCodeWindowManager each time the file is parsed): a drop-down of the
/// scopes of the file's last parse result (its Navigation groups) and one of the members of the
/// chosen scope; choosing an entry moves the caret to it and gives the view the focus. The bar is
/// removed when the adornment is disposed; with the navigation bar switched off in the settings
/// there is none.
/// </summary>
public class NavigationBarAdornment : Adornment
{
	readonly EditorContext _File;
	readonly AdornmentViewBase _View;
	readonly DropdownEntry _Scopes;
	readonly DropdownEntry _Members;
	readonly NavigationInfo.NavigationNode _Navigation;
	IDisposable _Bars;

	public NavigationBarAdornment(EditorContext file, AdornmentViewBase view)
	{
		_File = file;
		_View = view;
		_Scopes = new DropdownEntry("Scopes of the file", OnScopeSelected);
		_Members = new DropdownEntry("Members of the scope", OnMemberSelected);
		if (file.CodeSense.Host.Settings.NavigationBar.NavigationBarStyle == CppLanguageServiceSettings.NavigationBarStyle.None)
			return;

		_Navigation = file.LastOutline?.Navigation;
		_Bars = view.AddDropdownBars(new[] { _Scopes, _Members });
		FillScopes();
	}

	void FillScopes()
	{
		var groups = _Navigation?.Groups ?? new NavigationInfo.NavigationNode.NavigationGroup[0];
		int caretLine = (_View.Buffer as EditorView)?.Coordinates.Line ?? -1;
		int selected = -1;
		for (int i = 0; i < groups.Length; i++)
			if (groups[i].Line <= caretLine)
				selected = i;
		_Scopes.SetEntries(groups.Select(g => new DropdownEntry.Item(g.DisplayName, g.Kind, g)).ToArray(), selected);
		FillMembers(selected >= 0 ? groups[selected] : null);
	}

	void FillMembers(NavigationInfo.NavigationNode.NavigationGroup group)
	{
		var entries = group?.Entries?.Select(e => new DropdownEntry.Item(e.Label, e.Symbol?.Kind ?? SymbolKind.Function, e)).ToArray();
		_Members.SetEntries(entries, -1);
	}

	void OnScopeSelected(DropdownEntry entry, DropdownEntry.Item item)
	{
		var group = item.Target as NavigationInfo.NavigationNode.NavigationGroup;
		FillMembers(group);
		if (group != null)
			MoveCaret(new SourceCoordinates(group.Line, 0));
	}

	void OnMemberSelected(DropdownEntry entry, DropdownEntry.Item item)
	{
		if (!(item.Target is NavigationInfo.NavigationNode.NavigationLeaf leaf) || leaf.Scope == null || !leaf.Scope.HasValidOffset)
			return;
		SourceRange range = _File.CodeSense.GetSourceRangeForOffset(_File.FilePath, leaf.Scope.StartOffset);
		if (range.IsValid)
			MoveCaret(range.InclusiveStart);
	}

	void MoveCaret(SourceCoordinates position)
	{
		if (_View.Buffer is EditorView editor)
		{
			editor.Coordinates = position;
			_View.ForceFocus();
		}
	}

	public void Dispose()
	{
		ActionDisposable.DisposeAndClear(ref _Bars);
	}
}
