using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CppProjectEngine.GUI.Legacy
{
	/// <summary>
	/// The content of the Preprocessor Lens tool window (a Windows Forms control, hosted by the
	/// package's ControlHost): the selected code with its macros expanded
	/// (ProjectCodeSense.PreprocessSelection), coloured like the editor.
	/// </summary>
	public class PreprocessorLensControl : UserControl
	{
		/// <summary>
		/// Opens the tool window without taking the focus from the editor and returns its control;
		/// set by the IDE package that hosts the window.
		/// </summary>
		public static Func<PreprocessorLensControl> ActivateControl;

		readonly RichTextBox _Text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, BorderStyle = BorderStyle.None, ScrollBars = RichTextBoxScrollBars.Both };

		/// <summary>
		/// The control of the tool window is shown: the selection's expansion follows the caret
		/// (PathUtilities2.IsPreprocessorLensShown).
		/// </summary>
		public static bool IsShown
		{
			get
			{
				PreprocessorLensControl control = _Last;
				return control != null && !control.IsDisposed && control.Visible;
			}
		}

		static PreprocessorLensControl _Last;

		public PreprocessorLensControl()
		{
			_Last = this;
			Text = "Preprocessor Lens";
			Controls.Add(_Text);
		}

		/// <summary>
		/// Shows the expanded tokens line by line, as TextJoiner.CombineTokens joins them.
		/// </summary>
		public void DisplayResults(IEnumerable<LexerExtensions.TokenInfo> tokens, FontColorTheme colors, PathUtilities2 host)
		{
			FontColorTheme.CodeColors code = colors.SourceCode;
			ApplyColors(code);

			_Text.Clear();
			bool first = true;
			foreach (LexerExtensions.TokenInfo token in tokens ?? new LexerExtensions.TokenInfo[0])
			{
				string prefix;
				if (token.IsFirstToken)
				{
					if (!first)
						_Text.AppendText(Environment.NewLine);
					prefix = token.Prefix;
				}
				else
					prefix = string.IsNullOrEmpty(token.Prefix) ? "" : " ";
				first = false;

				_Text.SelectionStart = _Text.TextLength;
				_Text.SelectionLength = 0;
				_Text.SelectionColor = ToColor(GetColor(code, token.Token.Type), SystemColors.WindowText);
				_Text.AppendText(prefix + token.Value);
			}
		}

		/// <summary>
		/// Takes the editor's background and font from the language service's theme, so that the
		/// window looks like the editor before the first results arrive; no host leaves the defaults.
		/// </summary>
		public void ApplyTheme(PathUtilities2 host)
		{
			if (host?.Services == null)
				return;
			ApplyColors(host.Services.GetTheme().Colors.SourceCode);
		}

		void ApplyColors(FontColorTheme.CodeColors code)
		{
			_Text.BackColor = ToColor(code.TextEditorBackground, SystemColors.Window);
			if (code.FontData != null || code.Size > 0)
			{
				string family = code.FontData?.FontFamily?.Source ?? _Text.Font.FontFamily.Name;
				// WPF sizes are in device-independent pixels (1/96 inch), Windows Forms sizes in points.
				float size = code.Size > 0 ? (float)(code.Size * 72 / 96) : _Text.Font.Size;
				_Text.Font = new Font(family, size);
			}
		}

		static Color ToColor(System.Windows.Media.Color color, Color fallback) => color.A == 0 ? fallback : Color.FromArgb(color.A, color.R, color.G, color.B);

		static System.Windows.Media.Color GetColor(FontColorTheme.CodeColors code, Lexer2.TokenType type)
		{
			switch (type)
			{
				case Lexer2.TokenType.Keyword:
				case Lexer2.TokenType.PreprocessorDirective:
					return code.Keyword;
				case Lexer2.TokenType.StringLiteral:
				case Lexer2.TokenType.CharacterLiteral:
				case Lexer2.TokenType.IncludeDirectiveArgument:
					return code.String;
				case Lexer2.TokenType.Comment:
					return code.Comment;
				default:
					return code.NormalText;
			}
		}
	}
}
