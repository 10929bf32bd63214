/*
 * Supplies the makefile language to the editor host. It builds a parser around this instance, a
 * fresh tokenizer on each request, '#' line-comment settings and five colourable items whose order
 * follows the Colors enum. Several optional features answer with null, false or default values.
 * The host wrapper reaches this object through OnWrapperAttached, which stores it as OuterService;
 * until that call OuterService is null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dravidor.LanguageServices.Interfaces;

namespace Dravidor.LanguageServices
{
	/// <summary>
	/// Dynamically creates objects (tokenizer, parser, etc) to support Makefile language.
	/// </summary>
	[Guid("4C2EFE0B-9DB7-4321-A3FC-13836E0E62F3")]
	internal class MakefileLanguageService : ExtraImageSource, IDisposable, ILanguageServiceExtensions
	{
		public const string _Name = "makefile";
		public const string Extension1 = ".Makefile";
		public const string Extension2 = ".mk";
		public const string Extension3 = ".mak";
		private readonly IParser _Parser;
		private readonly CommentSettings _Commenter;
		private readonly ColorableItem2[] _ColorableItems;
		public readonly bool IsVS2010OrOlder;

		public bool SupportsSecondaryParsingThread
		{
			get { return false; }
		}

		public IDisposable SuppressTopLevelBarChanges()
		{
			return null;
		}

		public ILogger DebugLogger { get; } = Logger.DevNull;

		public MakefileLanguageService(bool isVS2010OrOlder)
		{
			// The parser receives this instance before IsVS2010OrOlder is assigned on the next
			// line. If its constructor reads that field, it sees false.
			_Parser = new MakefileParser(this);
			IsVS2010OrOlder = isVS2010OrOlder;

			// '#' starts a comment line for the comment/uncomment commands.
			_Commenter = new CommentSettings { LineStart = "#", UseLineComments = true };
			// One item per Colors value; they match the Color numbers 1 to 5 the tokenizer emits.
			_ColorableItems = new ColorableItem2[Enum.GetValues(typeof(Colors)).Length];
			// Index 0 holds Colors.Identifier, whose value is 1, so a token Color of n lines up
			// with array index n - 1.
			_ColorableItems[0] = new ColorableItem2("Identifier", ColorRole.PlainTextForeground, ColorRole.PlainTextBackground, null, null);
			_ColorableItems[1] = new ColorableItem2("Keyword", ColorRole.Blue, ColorRole.Background, null, null);
			_ColorableItems[2] = new ColorableItem2("Comment", ColorRole.DarkGreen, ColorRole.PlainTextBackground, null, null);
			_ColorableItems[3] = new ColorableItem2("String", ColorRole.Maroon, ColorRole.Background, null, null);
			_ColorableItems[4] = new ColorableItem2("User Types", ColorRole.Aquamarine, ColorRole.Background, null, null);
		}

		public IParser Parser { get { return _Parser; } }
		public CommentSettings Commenter { get { return _Commenter; } }
		public ColorableItem2[] ColorableItems { get { return _ColorableItems; } }

		/// <summary>
		/// Each call returns a new tokenizer. The tokenizer keeps per-instance cache fields, so
		/// callers never share that cache.
		/// </summary>
		public ITokenizer GetTokenizer()
		{
			return new MakefileTokenizer();
		}

		public string Name
		{
			get { return _Name; }
		}

		public string FormatFilterList
		{
			// Description and pattern alternate, separated by '\n', giving two pairs: one for *.mk
			// and one for *.mak.
			get { return "Makefile (*.mk)\n*.mk\nMakefile (*.mak)\n*.mak"; }
		}

		public void OnWrapperAttached(VisualGdbLanguageService wrapper)
		{
			// The setter is private, so this is the only place in this class that assigns
			// OuterService.
			OuterService = wrapper;
		}

		public ISourceFile CreateSourceFileExtension(IDocumentHandle2 context)
		{
			return null;
		}

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion

		public bool SupportsExtendedCompletionInterfaces
		{
			get { return true; }
		}

		public ExtraImageEnum[] ExtraImageEnumsForImageList
		{
			get { return null; }
		}
		public bool SupportAutoBracesAroundSelection
		{
			get { return false; }
		}

		public IImageListProvider ImageListProvider
		{
			get { return null; }
		}

		public ICodeMapBackend CodeMapBackend
		{
			get { return null; }
		}

		public AdaptiveReparseOptions AdaptiveReparseSettings
		{
			get { return default(AdaptiveReparseOptions); }
		}


		public IServiceHost OuterService
		{
			get;
			private set;
		}


		/// <summary>
		/// Returning false means no parse is ever cancelled, whatever the reason.
		/// </summary>
		public bool ShouldCancelParse(ParseReasonWrapper reason)
		{
			return false;
		}

		public void ReportException(Exception ex, bool reportToLogger)
		{
		}

		/// <summary>
		/// The colours that MakefileTokenizer gives its tokens (NativeTokenInfo.Color), in the order of
		/// ColorableItems.
		/// </summary>
		public enum Colors
		{
			/// <summary>
			/// Values start at 1, not 0. The tokenizer's GetToken writes these same numbers into
			/// NativeTokenInfo.Color.
			/// </summary>
			Identifier = 1,
			Keyword = 2,
			Comment = 3,
			String = 4,
			UserTypes = 5,
		}
	}
}
