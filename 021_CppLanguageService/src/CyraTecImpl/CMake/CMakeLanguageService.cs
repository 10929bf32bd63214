/*
 * Registers CMake as an editor language. It creates the parser, the '#' line-comment settings and
 * the color table, and exposes them through the host's language service interfaces. Many optional
 * members return null, false or defaults. Project lookups go through OuterService, which is set
 * only when the host calls OnWrapperAttached, so TryGetProjectForCMakeFile depends on that call
 * having happened. TryGetFullExpression picks out ENV{...} references around the caret.
 */
using System;
using Dravidor.LanguageServices.Interfaces;

namespace CyraTecImpl.CMake
{
	[System.Runtime.InteropServices.Guid("0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950")]
	public class CMakeLanguageService : IFullExpressionParser, BaseLanguageService, IDisposable, ILanguageServiceExtensions
	{
		public CMakeLanguageService (bool isDarkTheme)
		{
			_Parser = new CMakeParser (this);
			_Commenter = new CommentSettings
			{
				LineStart = "#",
				UsesLineComments = true,
			};

			// There is one slot per enum value. Because the enum starts at 1, RegisterColor stores
			// each color at value - 1, and the array index plus one equals the color values the
			// tokenizer reports. A value that is never registered leaves its slot null.
			_ColorableItems = new ColorableItem[Enum.GetValues(typeof(CMakeTokenColor)).Length];
			RegisterColor(CMakeTokenColor.Text,					"Identifier",				 	 ColorStyle.Identifier,   ColorStyle.None);
			RegisterColor(CMakeTokenColor.Keyword,				"Keyword",					 	 ColorStyle.Preprocessor, ColorStyle.None);
			RegisterColor(CMakeTokenColor.Comment,				"Comment",					 	 ColorStyle.Comment,      ColorStyle.None);
			RegisterColor(CMakeTokenColor.String,				"String",					 	 ColorStyle.String,       ColorStyle.None);

			// Both kinds of variable reference get a background color that depends on the theme,
			// so they stand out in plain text and inside strings alike.
			var commandSubstitutionColor = isDarkTheme ? System.Drawing.Color.FromArgb(89, 89, 59) : System.Drawing.Color.FromArgb(253, 251, 172);
			RegisterColor(CMakeTokenColor.VariableReference,	"CMake Variable Reference", 	 ColorStyle.Identifier,   ColorStyle.Literal, 		FontFlags.None, null, default(System.Drawing.Color), commandSubstitutionColor);
			RegisterColor(CMakeTokenColor.VariableReferenceInString, "CMake Variable Reference in Literal", ColorStyle.String,    ColorStyle.Literal,         FontFlags.Strict, null, default(System.Drawing.Color), commandSubstitutionColor);
		}

		public bool SupportsSecondaryParsingThread => false;

		public IDisposable SuppressTopLevelBarChanges ()
		{
			return null;
		}

		public enum CMakeTokenColor
		{
			Text = 1,
			Keyword = 2,
			Comment = 3,
			String = 4,
			VariableReference = 5,
			VariableReferenceInString = 6
		}

		void RegisterColor (
			   CMakeTokenColor color, string name
			 , ColorStyle foreground
			 , ColorStyle background
			 , FontFlags fontFlags = FontFlags.None
			 , string sourceVsColor = null
			 , System.Drawing.Color fullForeColor = default(System.Drawing.Color)
			 , System.Drawing.Color fullBackColor = default(System.Drawing.Color))
		{
			_ColorableItems[(int)color - 1] = new ColorableItem(name, name, foreground, background, fullForeColor, fullBackColor, fontFlags, sourceVsColor, null, null);
		}

		public const string ServiceName = "CMake";
		public const string Extension = ".cmake";
		private readonly IParser _Parser;
		private readonly CommentSettings _Commenter;
		private readonly ColorableItem[] _ColorableItems;
		public ActivityLog DebugLogger { get; } = NullDebugLogger.Instance;

		public IParser Parser => _Parser;
		public CommentSettings Commenter => _Commenter;
		public ColorableItem[] ColorableItems => _ColorableItems;
		public ITokenizer GetTokenizer () => new CMakeTokenizer();
		public string Name => ServiceName;
		public string FormatFilterList => "CMake files (*.cmake)\n*.cmake\n";
		public ISourceFile CreateSourceFileExtension (IFileExtensionSource context) => null;
		public void Dispose ()
		{
		}

		public bool SupportsExtendedCompletionInterfaces => true;

		public IServiceWrapper OuterService { get; private set; }    //To be provided by the host
		public void OnWrapperAttached (IServiceWrapper wrapper)
		{
			OuterService = wrapper;
		}

		public System.Collections.Generic.IEnumerable<IImageItem> ExtraImagesForImageList => null;
		public bool SupportAutoBracesAroundSelection => false;
		public IImageListProvider ImageListProvider => null;
		public ICodeMapBackend CodeMapBackend => null;
		public ReparseSettings AdaptiveReparseSettings => default(ReparseSettings);
		/// <summary>
		/// Returns true for the quick info, member select, member list, brace-highlight and
		/// complete-word reasons, and only when the host reports interface version 16 or later.
		/// Every other case returns false.
		/// </summary>
		public bool ShouldCancelParse (ParseReasonWrapper reason)
		{
			if (BackgroundWork.Host.GetInterfaceVersion() >= 16)
			{
				if (reason == ParseReasonWrapper.QuickInfo
				 || reason == ParseReasonWrapper.MemberSelect || reason == ParseReasonWrapper.DisplayMemberList
				 || reason == ParseReasonWrapper.MemberSelectAndHighlightBraces || reason == ParseReasonWrapper.CompleteWord)
					return true;
			}
			return false;
		}
		public void ReportException (Exception ex, bool reportToLogger)
		{
		}

		public object TryGetProjectForCMakeFile (string fileName)
		{
			// The result is an object; callers cast it to IExtendedProject and treat any other
			// value as having no project.
			return OuterService.GetOption(fileName);
		}

		/// <summary>
		/// Searches back from index for "ENV{" (case-insensitive) and forward for '}'. It accepts
		/// the match only when that '}' is the first one after the "ENV{" start and "ENV" does not
		/// continue a longer token. end is returned just past '}'. For "ENV{HOME}" with index 5,
		/// start is 0 and end goes from 8 to 9.
		/// </summary>
		public bool TryGetFullExpression (string line, int index, out int start, out int end)
		{
			start = end = 0;
			try
			{
				// An index outside the line makes these string searches throw; the catch below
				// turns any exception into a false result.
				start = line.LastIndexOf("ENV{", index, StringComparison.InvariantCultureIgnoreCase);
				end = line.IndexOf('}', index);
				if (start != -1 && end != -1 && line.IndexOf('}', start) == end)
				{
					if (start == 0 || !CMakeScanner.IsTokenChar(line[start-1]))
					{
						end++;
						return true;
					}
				}
			}
			catch
			{
			}
			return false;
		}
	}
}
