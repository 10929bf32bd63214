/*
 * Two editor refactoring commands share one flow: read the selection, have the editor's engine
 * analyze the code there, wrap the result in a private request object, and show a modal
 * ActionDialog over it. The request tells the dialog the parameters, members, static status and
 * allowed access levels. It also produces the generated edit through a CodeGenerator built from
 * the selected class name and the engine's formatting settings. Each command returns true only
 * when the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ZalmeZa.Editor.Coordinates;

class ChangeSignatureAction : CodeAction
{
	/// <summary>
	/// Set once in the constructor and returned by ToString as the command's display text.
	/// </summary>
	private string title;

	public ChangeSignatureAction(CodeAction.ActionContext context, EditorContext2 editor, string title) : base(context, editor)
	{
		this.title = title;
	}

	public override string ToString()
	{
		return title;
	}

	protected override bool ExecuteRefactoring(ISourceCoordinateMapper mapper, SourceCoordinates coordinates, CodeAction.ActionSelection selection)
	{
		EditorContext editor = Context.Editor;
		// The selection is passed as a start and a length, so a selection from 40 to 52 becomes
		// start 40 with length 12.
		DeclarationInfo declaration = editor.Engine.AnalyzeFunction(editor.Text, editor.CaretPosition, selection.Start, selection.End - selection.Start, selection.Target, selection.Line);
		// Any dialog result other than OK, such as Cancel, makes the command return false. The
		// using block disposes the dialog in either case.
		using (ActionDialog dlg = new ActionDialog(new ChangeSignatureRequest(declaration, selection, editor), Context, selection.Line))
		{
			if (dlg.ShowDialog() != DialogResult.OK)
				return false;
		}

		return true;
	}

	private class ChangeSignatureRequest : IRefactoringSource
	{
		private DeclarationInfo declaration;
		private string className;
		private CodeGenerator generator;
		private EditorContext editor;

		public ChangeSignatureRequest(DeclarationInfo declaration, CodeAction.ActionSelection selection, EditorContext editor)
		{
			// The class name is captured once and shared by the generator and by FormatLines.
			this.className = selection.Class.Name;
			this.declaration = declaration;
			this.generator = new CodeGenerator(className, editor.Engine.FormattingSettings);
			this.editor = editor;
		}

		public DeclarationInfo.ParameterInfo2[] Parameters { get { return declaration.Parameters; } }

		public DeclarationInfo.MemberInfo[] Members { get { return declaration.Members; } }

		/// <summary>
		/// The declaration counts as an instance member whenever the IsStatic bit is clear,
		/// whatever other flags are set.
		/// </summary>
		public bool IsInstance { get { return (declaration.Flags & DeclarationInfo.DeclarationFlags.IsStatic) == 0; } }

		public AccessModifiers Accessibility
		{
			get
			{
				// This is an exact comparison, not a bit test. Only flags of exactly IsDefinition
				// plus IsStatic give Protected|Public. IsStatic alone, or IsStatic with other
				// bits, falls through to Internal|Private.
				if (declaration.Flags == (DeclarationInfo.DeclarationFlags.IsDefinition | DeclarationInfo.DeclarationFlags.IsStatic))
					return AccessModifiers.Protected | AccessModifiers.Public;

				if ((declaration.Flags & DeclarationInfo.DeclarationFlags.IsStatic) != 0)
					return AccessModifiers.Internal | AccessModifiers.Private;

				return AccessModifiers.Protected | AccessModifiers.Internal | AccessModifiers.Private;
			}
		}

		public GeneratedEdit Generate(AccessModifiers accessibility, bool createDefinition, string text, string initializer)
		{
			// Signature and members always come from the analyzed declaration, so the dialog only
			// supplies the access level, the text and the initializer.
			return generator.GenerateMethod(accessibility, declaration.Signature, declaration.Members, true, text, initializer, null);
		}

		public KeyValuePair<string[], string[]> FormatLines(string[] existingHeader, string inlineOptions, string selectedAccessLevel)
		{
			return SignatureFormatter.Format(existingHeader, className, inlineOptions, selectedAccessLevel, editor.Engine.FormattingSettings, true);
		}
	}
}

class CreateFieldStubAction : CodeAction
{
	public CreateFieldStubAction(CodeAction.ActionContext context, EditorContext2 editor) : base(context, editor) { }

	public override string ToString() { return string.Format("Create field/variable stub for '{0}'", StringResources.CurrentName); }

	protected override bool ExecuteRefactoring(ISourceCoordinateMapper mapper, SourceCoordinates coordinates, CodeAction.ActionSelection selection)
	{
		EditorContext editor = Context.Editor;
		// The identifier's span is passed as a start and length, like the overall selection.
		FieldStubInfo field = editor.Engine.AnalyzeField(editor.Text, editor.CaretPosition, selection.Start, selection.End - selection.Start, selection.Line, selection.NameStart, selection.NameEnd - selection.NameStart);
		using (ActionDialog dlg = new ActionDialog(new FieldStubRequest(field, selection, editor), Context, selection.Line))
		{
			if (dlg.ShowDialog() != DialogResult.OK)
				return false;
		}

		return true;
	}

	private class FieldStubRequest : IRefactoringSource
	{
		private FieldStubInfo field;
		private CodeAction.ActionSelection selection;
		private EditorContext editor;
		private CodeGenerator generator;

		public FieldStubRequest(FieldStubInfo field, CodeAction.ActionSelection selection, EditorContext editor)
		{
			this.field = field;
			this.selection = selection;
			this.editor = editor;
			this.generator = new CodeGenerator(selection.Class.Name, editor.Engine.FormattingSettings);
		}

		public DeclarationInfo.ParameterInfo2[] Parameters { get { return field.Parameters; } }

		public bool IsInstance { get { return (field.Flags & DeclarationInfo.DeclarationFlags.IsStatic) == 0; } }

		/// <summary>
		/// A field stub reports an empty array rather than null, so callers can enumerate it.
		/// </summary>
		public DeclarationInfo.MemberInfo[] Members { get { return new DeclarationInfo.MemberInfo[0]; } }

		public AccessModifiers Accessibility { get { return AccessModifiers.None; } }

		public GeneratedEdit Generate(AccessModifiers accessibility, bool createDefinition, string text, string initializer)
		{
			// Only the analyzed declaration and the dialog's initializer shape the field.
			return generator.GenerateField(field.Declaration, initializer);
		}

		public KeyValuePair<string[], string[]> FormatLines(string[] existingHeader, string inlineOptions, string selectedAccessLevel)
		{
			// The header comes back unchanged and the second half of the pair is null.
			return new KeyValuePair<string[], string[]>(existingHeader, null);
		}
	}
}
