using System;
using System.IO;
using GardaTec;
using ObroVex.GUI.RegexEditor;
using ZalmeZa.RegularExpressions;

/// <summary>
/// The build-message regex sheet that the AI settings path "BuildMessageRegexes:NAME" opens
/// (AugmentationEditorHost.CreateEditor), as an editor tab: the structured regex editor over the
/// sheet NAME.xml in the BuildMessageRegexes folder beside the global AI sheets, saved back there.
/// </summary>
internal class RegexSubpathTreeGroupNode : LanguageServiceBase, IBuildable
{
	public const string FolderName = "BuildMessageRegexes";

	readonly SerializedFileStore<RegularExpressionSheet> _Store;
	readonly RegexEditorViewModel _Model;

	public RegexSubpathTreeGroupNode(AIEngine engine, string sheetName)
		: base(LoggerExtensions.ResolveVariable(engine.SystematicNode, FolderName + sheetName))
	{
		var folder = Path.Combine(Path.GetDirectoryName(engine.GlobalSettings.Guidelines.FilePath), FolderName);
		_Store = new SerializedFileStore<RegularExpressionSheet>(Path.Combine(folder, sheetName + ".xml"), ReadOptions.RecoverFromCorruption);
		_Model = new RegexEditorViewModel(engine, _Store.Data, this, sheetName);
		_Model.UnsavedStateChanged += (s, e) => IsUnsavedChanged?.Invoke(this, EventArgs.Empty);
		EmbeddedPresenter = new StructuredRegexEditor { Model = _Model };
	}

	public RegexEditorViewModel Model => _Model;

	public string Title => _Model.Title;

	public object EmbeddedPresenter { get; }

	public bool IsUnsaved => _Model.IsUnaved;

	public event SenderEventHandler2<IBuildable> IsUnsavedChanged;

	/// <summary>
	/// The editor's tree (with the sample lines of the selected rule) replaces the sheet's
	/// contents, and the editor is unsaved no more.
	/// </summary>
	public void Save()
	{
		var sheet = _Model.BuildSheet(true);
		_Store.Data.Schemas = sheet.Schemas;
		_Store.Data.Items = sheet.Items;
		_Store.Save();
	}

	public void OnFocusStateChanged(FocusState focusState)
	{
		_Model.OnSettingsChanged(focusState);
	}
}
