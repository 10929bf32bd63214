/*
 * Registers CMake as an editor language. It supplies the parser, a fresh per-line tokenizer on
 * each request, single-line '#' comment settings and a color table indexed by CMakeTokenColor.
 * Many optional features are answered with null, false or defaults. Project lookups go through
 * OuterService, which is only set by OnWrapperAttached, so that call must come before
 * TryGetProjectForCMakeFile.
 */
using System;
using System.Drawing;
using CyraTec;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;

namespace CyraTecImpl.CMake
{
    [global::System.Runtime.InteropServices.Guid("0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950")]
    internal class CMakeLanguageService : ILanguageServiceWrapper, ParseCanceller, IDisposable, LanguageService
    {
        public const string ServiceName = "CMake";
        private readonly ParseRequestHandlerBase _Parser;
        private readonly CommenterSettings _Commenter;
        private readonly ColorableItemSettings[] _ColorableItems;
        public bool SupportsSecondaryParsingThread => false;
        public IDisposable SuppressTopLevelBarChanges()
        {
            return null;
        }
        /// <summary>
        /// Enum values start at 1, so slot value - 1 is used; the table holds one entry per enum
        /// member.
        /// </summary>
        private void RegisterColor(CMakeTokenColor color, string name, ColorType foreground, ColorType background,
            CodeInformationFlags fontFlags = CodeInformationFlags.Default, string sourceVsColor = null, Color fullForeColor = default(Color), Color fullBackColor = default(Color))
        {
            _ColorableItems[(int)color - 1] = new ColorableItemSettings(name, name, foreground, background,
                fullForeColor, fullBackColor, fontFlags, sourceVsColor);
        }

        public DispatchMode DebugLogger { get; } = Diagnostics2.NullLogger;

        public CMakeLanguageService(bool isDarkTheme)
        {
            _Parser = new CMakeParser(this);
            _Commenter = new CommenterSettings() {LineDelimiter = "#", SingleLineComments = true};

            // All six slots are filled below, one per CMakeTokenColor member.
            _ColorableItems = new ColorableItemSettings[Enum.GetValues(typeof(CMakeTokenColor)).Length];
            RegisterColor(CMakeTokenColor.Text, "Identifier", ColorType.COLOR_IDENTIFIER, ColorType.COLOR_STRING_BACKGROUND);
            RegisterColor(CMakeTokenColor.Keyword, "Keyword", ColorType.COLOR_KEYWORD, ColorType.COLOR_STRING_BACKGROUND);
            RegisterColor(CMakeTokenColor.Comment, "Comment", ColorType.COLOR_COMMENT, ColorType.COLOR_STRING_BACKGROUND);
            RegisterColor(CMakeTokenColor.String, "String", ColorType.COLOR_STRING, ColorType.COLOR_STRING_BACKGROUND);

            // Both reference colors share this background, chosen once by theme when the service
            // is built.
            var refColor = isDarkTheme ? Color.FromArgb(89, 89, 59) : Color.FromArgb(253, 251, 172);

            RegisterColor(CMakeTokenColor.VariableReference, "CMake Variable Reference", ColorType.COLOR_IDENTIFIER, ColorType.COLOR_HYPERLINK, fullBackColor: refColor);
            RegisterColor(CMakeTokenColor.VariableReferenceInString, "CMake Variable Reference in Literal", ColorType.COLOR_STRING, ColorType.COLOR_HYPERLINK, CodeInformationFlags.COLORIZE_AS_STRING, fullBackColor: refColor);
        }
        public ParseRequestHandlerBase Parser => _Parser;
        public CommenterSettings Commenter => _Commenter;
        public ColorableItemSettings[] ColorableItems => _ColorableItems;
        public ILexer GetTokenizer()
        {
            return new CMakeTokenizer();
        }


        public string Name => ServiceName;
        public string FormatFilterList => "CMake files (*.cmake)\n*.cmake\n";
        public CppEditorHandler CreateSourceFileExtension(DocumentBackendHost context)
        {
            return null;
        }

        public void Dispose()
        {
        }

        public bool SupportsExtendedCompletionInterfaces => true;


        public ILanguageServiceBackend OuterService { get; private set; }
        public void OnWrapperAttached(CppLanguageService2 wrapper)
        {
            OuterService = wrapper;
        }

        public const string Extension = ".cmake";

        public LanguageServicesIcon[] ExtraImageEnumsForImageList { get; }

        public bool SupportAutoBracesAroundSelection => false;

        public IImageListProvider ImageListProvider => null;
        public ICodeMapBackend CodeMapBackend => null;
        public AdaptiveReparseSettings AdaptiveReparseSettings => default(AdaptiveReparseSettings);

        public enum CMakeTokenColor
        {
            Text = 1,
            Keyword = 2,
            Comment = 3,
            String = 4,
            VariableReference = 5,
            VariableReferenceInString = 6,
        }

        /// <summary>
        /// On host version 16 or higher, the five interactive reasons listed are cancelled; every
        /// other case returns false.
        /// </summary>
        public bool ShouldCancelParse(ParseReasonWrapper reason)
        {
            if (ExtensionHost.ServiceLocator.GetVisualStudioVersion() >= 16)
            {
                switch (reason)
                {
                    case ParseReasonWrapper.QuickInfo:
                    case ParseReasonWrapper.MemberSelect:
                    case ParseReasonWrapper.DisplayMemberList:
                    case ParseReasonWrapper.MemberSelectAndHighlightBraces:
                    case ParseReasonWrapper.CompleteWord:
                        return true;
                }
            }

            return false;

        }

        public void ReportException(Exception ex, bool reportToLogger)
        {
        }

        /// <summary>
        /// Needs OnWrapperAttached to have set OuterService first.
        /// </summary>
        public object TryGetProjectForCMakeFile(string fileName) => OuterService.TryGetProjectForFile(fileName);

        /// <summary>
        /// Finds the last case-insensitive "ENV{" at or before index and the first '}' at or after
        /// it. It succeeds only when that '}' is the first one after the "ENV{" and "ENV" is not
        /// preceded by an identifier character. end is returned exclusive. For "ENV{PATH}" with
        /// index 5, start is 0 and end is 8 + 1 = 9. On false, start and end carry no usable span,
        /// and exceptions also give false.
        /// </summary>
        public bool TryGetFullExpression(string line, int index, out int start, out int end)
        {
            start = end = 0;
            try
            {
                start = line.LastIndexOf("ENV{", index, StringComparison.InvariantCultureIgnoreCase);
                end = line.IndexOf('}', index);

                if (start != -1 && end != -1 && line.IndexOf('}', start) == end)
                {
                    if (start == 0 || !CMakeLexer.IsIdentifierPart(line[start - 1]))
                    {
                        end = end + 1;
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
