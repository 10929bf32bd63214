/*
 * Base for one editable statement in a parsed file. Derived classes render the statement to lines
 * and parse it back. Changes are flagged as modified and written through an editor from the owning
 * file, either at once or when the file's open batch closes and calls Reset. After the file is
 * reparsed, Apply makes this generation obsolete and any further edit throws.
 */
using ZalmeZa.Editor.Coordinates;
using System;

public abstract class FileStatement<_RawStatementType, _FileType> : ISourceRangeProvider, ComponentReference where _FileType : IValidator
{
	public readonly _FileType File;
	readonly SourceRange _Range;
	protected _RawStatementType rawStatement;
	bool _IsDeleted;
	bool _IsModified;
	CommandOptions _Editor;
	bool _HasFixedEditor;
	bool _IsObsolete;
	bool _IsDisabled;

	public abstract string Text { get; }
	protected abstract string[] RenderLines();
	protected abstract _RawStatementType ParseFromLines(string[] Lines, int StartLine);

	/// <summary>
	/// Location of the statement in the source code
	/// </summary>
	public SourceRange Range => _Range;

	protected CommandOptions GetEditor()
	{
		if (_IsObsolete)
			throw new Exception($"Cannot edit the old generation of the {rawStatement} statement after reparsing the file");

		// The cached editor is kept only while the file reports it bound to its current valid
		// context. Otherwise a new editor is made for this statement's range, unless the
		// constructor fixed one, which cannot be replaced.
		if (!File.IsValid(_Editor))
		{
			if (_HasFixedEditor)
				throw new Exception("Editable range was invalidated before the statement finished editing");
			ParseContext2 context = File.Describe();
			_Editor = context.CreateEditor(Range);
		}
		return _Editor;
	}

	public override string ToString()
	{
		return rawStatement?.ToString();
	}

	public virtual CodeModel2.ComponentSource Metadata => null;

	public FileStatement(_FileType File, _RawStatementType RawStatement, SourceRange Range, CommandOptions Editor)
	{
		this.File = File;
		_Range = Range;
		rawStatement = RawStatement;
		if (Editor != null)
		{
			_Editor = Editor;
			_HasFixedEditor = true;
		}
	}

	protected void MarkChanged(bool Enable = true)
	{
		_IsModified = true;
		if (Enable)
			IsDisabled = false;
	}

	/// <summary>
	/// False if the file has been reparsed after this statement was created
	/// </summary>
	public bool IsCurrent => !_IsObsolete;

	/// <summary>
	/// A disabled statement is written out as no lines at all
	/// </summary>
	public bool IsDisabled
	{
		get => _IsDisabled;
		set
		{
			_IsDisabled = value;
			_IsModified = true;
		}
	}

	public void SetValue(object Value)
	{
		if (_IsDeleted)
			throw new Exception("The CMake statement has been deleted");

		// Handlers see the value first. If the file has an open batch, the statement is queued and
		// written when the batch closes; otherwise it is written now.
		ValueSetting?.Invoke(this, new StatementEventArgs { Value = Value });
		if (File.CanApply(this))
			return;
		Flush();
	}

	internal void Flush()
	{
		if (!_IsModified)
			return;

		var editor = GetEditor();
		// A disabled statement replaces its range with zero lines, and the modified flag is
		// cleared only after the write succeeds.
		if (_IsDisabled)
			editor.ReplaceLines(new string[0]);
		else
			editor.ReplaceLines(RenderLines());
		_IsModified = false;
	}

	public void Delete()
	{
		_IsDeleted = true;
		GetEditor().Delete(true);
	}

	public event EventHandler Changed;
	public event EventHandler<StatementEventArgs> ValueSetting;

	public void Apply()
	{
		_IsObsolete = true;
	}

	void ISourceRangeProvider.Reset()
	{
		Flush();
	}

	IItemIndex ComponentReference.Owner => File;

	CodeModel2.ComponentSource ComponentReference.MappedTo => Metadata;

	public virtual void Validate()
	{
		if (_IsDisabled)
			return;

		// A statement whose changes are queued in an open batch keeps its unwritten state instead
		// of being reparsed from the editor.
		if (_IsModified && File.CanRemove(this))
			return;

		var editor = GetEditor();
		string[] lines = editor.GetLines();
		rawStatement = ParseFromLines(lines, editor.StartLine);
		_IsModified = false;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public class StatementEventArgs : EventArgs
	{
		public object Value;
	}
}
