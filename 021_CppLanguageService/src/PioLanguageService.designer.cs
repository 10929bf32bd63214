using System;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using Microsoft.VisualStudio.TextManager.Interop;
using CppLanguageService;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using ZalmeZa.Forms;
using Microsoft.VisualStudio;
using ZalmeZa.Displayables;
using ZalmeZa.Internals;
using ZalmeZa.Toolchains;
using System.Collections.Generic;
using GalleRio;
using ZalmeZa.Editor.Coordinates;
using System.Runtime.InteropServices;
using ZalmeZa.ER;
using ZalmeZa.Forms.SelectPath;
using ZalmeZa.Filters;
using ZalmeZa.ProjectMigration;

[GuidAttribute("C16657CD-9D0A-437E-A13F-4B76D7AF333C")]
public class PioLanguageService : BaseLanguageService, System.IDisposable, ILanguageServiceExtensions
{
	public PioLanguageService() { }

	public const string LanguageName = "Raspberry Pi PIO";
	public const string FileExtension = ".pio";

	readonly IParser _Parser = new EmptyParser();
	public IParser Parser { get { return _Parser; } }

	readonly CommentSettings _Commenter = new CommentSettings { LineStart = ";", UseLineComments = true };
	public CommentSettings Commenter { get { return _Commenter; } }

	readonly ColorableItem[] _ColorableItems = new ColorableItem[]
	{
			new ColorableItem("Identifier", ColorStyle.Tilde, ColorStyle.Pointer),
			new ColorableItem("Keyword", ColorStyle.Tilde, ColorStyle.Pointer),
			new ColorableItem("Comment", ColorStyle.Tilde, ColorStyle.Pointer),
			new ColorableItem("String", ColorStyle.Tilde, ColorStyle.Pointer),
			new ColorableItem("User Types", ColorStyle.Tilde, ColorStyle.Pointer)
	};
	public ColorableItem[] ColorableItems { get { return _ColorableItems; } }

	public string Name { get { return LanguageName; } }
	public string FormatFilterList => "Raspberry Pi PIO files (*.pio)\n*.pio\n";
	public bool SupportsExtendedCompletionInterfaces { get { return false; } }
	public bool SupportAutoBracesAroundSelection => false;

	public IImageListProvider ImageListProvider { get { return null; } }

	public System.IDisposable SuppressTopLevelBarChanges()
	{
		return null;
	}

	public ICodeMapBackend CodeMapBackend => null;

	public bool SupportsSecondaryParsingThread => false;

	public ReparseSettings AdaptiveReparseSettings => default(ReparseSettings);
	public ISourceFile CreateSourceFileExtension(IFileExtensionSource wrapper)
	{
		return null;
	}

	public void Dispose()
	{
	}

	public ITokenizer GetTokenizer()
	{
		return new PioTokenizer();
	}

	public bool ShouldCancelParse(ParseReasonWrapper reason)
	{
		return false;
	}

	public IEnumerable<IImageItem> ExtraImagesForImageList { get { return null; } }

	public ActivityLog DebugLogger { get { return _DebugLogger; } }
	readonly ActivityLog _DebugLogger = NullDebugLogger.u;

	public void OnWrapperAttached(IServiceWrapper wrapper2)
	{
	}

	public void ReportException(Exception e, bool flag)
	{
	}

	class EmptyParser : IParser
	{
		public ParseContext CreateParser(IParseSource source, bool flag)
		{
			return default(ParseContext);
		}
	}
}
