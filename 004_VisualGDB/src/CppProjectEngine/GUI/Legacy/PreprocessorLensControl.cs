using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CppProjectEngine.GUI.Legacy
{
	/// <summary>
	/// The content of the Preprocessor Lens tool window: the selected code with its macros expanded
	/// (ProjectCodeSense.PreprocessSelection), coloured like the editor.
	/// </summary>
	public class PreprocessorLensControl : UserControl
	{
		/// <summary>
		/// Opens the tool window without taking the focus from the editor and returns its control;
		/// set by the IDE package that hosts the window.
		/// </summary>
		public static Func<PreprocessorLensControl> ActivateControl;

		readonly TextBlock _Text = new TextBlock { TextWrapping = System.Windows.TextWrapping.NoWrap };

		public PreprocessorLensControl()
		{
			Content = new ScrollViewer
			{
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = _Text,
			};
		}

		/// <summary>
		/// Shows the expanded tokens line by line, as TextJoiner.CombineTokens joins them.
		/// </summary>
		public void DisplayResults(IEnumerable<LexerExtensions.TokenInfo> tokens, FontColorTheme colors, PathUtilities2 host)
		{
			FontColorTheme.CodeColors code = colors.SourceCode;
			Background = new SolidColorBrush(code.TextEditorBackground);
			if (code.FontData != null)
				_Text.FontFamily = code.FontData.FontFamily;
			if (code.Size > 0)
				_Text.FontSize = code.Size;

			_Text.Inlines.Clear();
			bool first = true;
			foreach (LexerExtensions.TokenInfo token in tokens ?? new LexerExtensions.TokenInfo[0])
			{
				string prefix;
				if (token.IsFirstToken)
				{
					if (!first)
						_Text.Inlines.Add(new LineBreak());
					prefix = token.Prefix;
				}
				else
					prefix = string.IsNullOrEmpty(token.Prefix) ? "" : " ";
				first = false;

				_Text.Inlines.Add(new Run(prefix + token.Value) { Foreground = new SolidColorBrush(GetColor(code, token.Token.Type)) });
			}
		}

		static Color GetColor(FontColorTheme.CodeColors code, Lexer2.TokenType type)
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
