/*
 * Reads the IDE's colour and font settings and turns them into WPF and WinForms values for the
 * program's own windows, popups and editors. GetThemeGuid picks the font-and-colour category for
 * the running IDE version. GetFontColorTheme, GetMemoryViewTheme, GetThemeColors and
 * GetOutputWindowColors open storage categories read-only, read named items and close each
 * category in a finally block before the next one opens. The Get...VisualSettings methods
 * repackage those results for the engine, themed colours go through a lazily cached UI shell, and
 * RegisterThemes hands lambdas to the theming engine that read these settings when invoked.
 */
using CppProjectEngine.Interfaces;
using System;
using System.Drawing;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF;
using ZalmeZa.Tools;

public class VisualStudioColorProvider : ThemeProviderBase, GalleRio.CppEngine.IFontsAndColorsReader
{
	private readonly VisualGDB.VSPackage.VisualGDBPackageCommon package;
	private IVsUIShell uiShell;

	/// <summary>
	/// Opens categories without writing and with default values loaded, so items the user never
	/// changed still come back.
	/// </summary>
	const uint ReadOnlyWithDefaults = (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS);

	public static readonly Guid TextEditorCategoryGuid = new Guid("{58E96763-1D3B-4E05-B6BA-FF7115FD0B7B}");
	public static readonly Guid DefaultThemeGuid = new Guid("{A27B4E24-A735-4D1D-B8E7-9716E1E3D8E0}");

	public VisualStudioColorProvider(VisualGDB.VSPackage.VisualGDBPackageCommon package)
	{	this.package = package;}

	private object GetService(Type type)
	{	return package.GetServiceRaw(type);}

	/// <summary>
	/// Picks the colour category by IDE version. A DTE reporting major version 11 or above gets the
	/// first GUID; a missing DTE, or a lower or unparsable version, gets the same value as
	/// DefaultThemeGuid.
	/// </summary>
	public Guid GetThemeGuid()
	{
		var dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
		if (dte != null && GetMajorVersionOrZero(dte.Version) >= 11)
			return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");

		return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
	}

	/// <summary>
	/// Parses the part before the first dot: "17.0" gives 17 and "16" gives 16. Null, empty or
	/// non-numeric text gives 0, because a failed TryParse leaves version at 0.
	/// </summary>
	static int GetMajorVersionOrZero(string str)
	{
		if (string.IsNullOrEmpty(str))
			return 0;

		int dot = str.IndexOf('.');
		if (dot >= 0)
			str = str.Substring(0, dot);

		int.TryParse(str, out int version);
		return version;
	}

	/// <summary>
	/// Asks the font-and-colour utilities to turn an encoded colour into plain RGB. If that call
	/// fails, the error is logged and the raw code is converted as it stands.
	/// </summary>
	public System.Drawing.Color DecodeColor(uint code, Guid colorItemCategoryGuid)
	{
		try
		{
			uint color;
			ErrorHandler.ThrowOnFailure(((IVsFontAndColorUtilities)GetService(typeof(SVsFontAndColorStorage))).GetRGBOfEncodedColor(code, code, ref colorItemCategoryGuid, out color));
			code = color;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, string.Format("failed to decode color #{0:x8}/{1}", code, colorItemCategoryGuid));
		}
		return ColorValueToARGB(code);
	}

	/// <summary>
	/// Reads the low byte as red, the next byte as green and the third as blue, and ignores the top
	/// byte; alpha is always 255. Example: 0x00FF8000 gives red 0, green 128, blue 255.
	/// </summary>
	static System.Drawing.Color ColorValueToARGB(uint value)
	{	return System.Drawing.Color.FromArgb((int)(value & 0xff), (int)((value >> 8) & 0xff), (int)((value >> 16) & 0xff));}

	/// <summary>
	/// Reads one item's foreground and background. A side falls back to the given default colour
	/// when it is not valid, when the item cannot be read (ci stays zeroed) or when its code is
	/// 0x2000000. When defaultValue is passed, a fallen-back side is marked with 0x1000000 or
	/// 0x1000001 and then taken from defaultValue instead. Example: "Memory Data" with no valid
	/// foreground and defaultFGBG read from "Plain Text" gets Plain Text's foreground rather than
	/// Black.
	/// </summary>
	ColorPair GetGradientColor(IVsFontAndColorStorage store, string name, Guid storeId, Color defaultFGColor, Color defaultBGColor, ColorPair? defaultValue = null)
	{
		var ci = new ColorableItemInfo[1];
		System.Drawing.Color foreground = default(System.Drawing.Color), background = default(System.Drawing.Color);

		if (ErrorHandler.Succeeded(store.GetItem(name, ci)))
		{
			if (ci[0].bForegroundValid != 0)
				foreground = DecodeColor(ci[0].crForeground, storeId);
			if (ci[0].bBackgroundValid != 0)
				background = DecodeColor(ci[0].crBackground, storeId);
		}

		// DecodeColor always yields an opaque colour, so foreground still equals default here only
		// when nothing valid was read.
		if (foreground == default(System.Drawing.Color) || ci[0].crForeground == 0x2000000)
		{
			foreground = defaultFGColor;
			if (defaultValue != null)
				ci[0].crForeground = 0x1000000;
		}
		if (background == default(System.Drawing.Color) || ci[0].crBackground == 0x2000000)
		{
			background = defaultBGColor;
			if (defaultValue != null)
				ci[0].crBackground = 0x1000001;
		}

		var result = new ColorPair();
		// The check sees 0x1000000 whether it was set just above or came from storage.
		if (ci[0].crForeground == 0x1000000 && defaultValue != null)
			result.Primary = defaultValue.Value.Primary;
		else
			result.Primary = WPFTools.ToWPFColor(foreground);
		if (ci[0].crBackground == 0x1000001 && defaultValue != null)
			result.Secondary = defaultValue.Value.Secondary;
		else
			result.Secondary = WPFTools.ToWPFColor(background);
		return result;
	}

	/// <summary>
	/// Builds the editor and environment theme from four font-and-colour categories and the
	/// themed-colour service. A null store, or a category that cannot be opened, leaves its fields
	/// at their defaults. Keyword, String and Comment come from the version's theme category, and
	/// plain and selected text from the text editor category. The link colour and editor font come
	/// from DefaultThemeGuid's category, and the terminal font from the environment font category.
	/// </summary>
	public FontColorTheme GetFontColorTheme()
	{
		var theme = default(FontColorTheme);
		var storeId = GetThemeGuid();
		var store = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;

		if (store != null && store.OpenCategory(ref storeId, ReadOnlyWithDefaults) == VSConstants.S_OK)
		{
			try
			{
				var ci = new ColorableItemInfo[1];
				if (ErrorHandler.Succeeded(store.GetItem("Keyword", ci)) && ci[0].bForegroundValid != 0)
					theme.SourceCode.Keyword = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
				if (ErrorHandler.Succeeded(store.GetItem("String", ci)) && ci[0].bForegroundValid != 0)
					theme.SourceCode.String = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
				if (ErrorHandler.Succeeded(store.GetItem("Comment", ci)) && ci[0].bForegroundValid != 0)
					theme.SourceCode.Comment = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
			}
			finally
			{
				store.CloseCategory();
			}
		}

		var textEditorCategory = TextEditorCategoryGuid;
		if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref textEditorCategory, ReadOnlyWithDefaults)))
		{
			try
			{
				var ci = new ColorableItemInfo[1];
				if (ErrorHandler.Succeeded(store.GetItem("Plain Text", ci)))
				{
					if (ci[0].bForegroundValid != 0)
						theme.SourceCode.NormalText = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
					if (ci[0].bBackgroundValid != 0)
						theme.SourceCode.TextEditorBackground = WPFTools.ToWPFColor(DecodeColor(ci[0].crBackground, storeId));
				}
				if (ErrorHandler.Succeeded(store.GetItem("Selected Text", ci)))
				{
					if (ci[0].bForegroundValid != 0)
						theme.SelectionForeground = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
					if (ci[0].bBackgroundValid != 0)
						theme.SelectionBackground = WPFTools.ToWPFColor(DecodeColor(ci[0].crBackground, storeId));
				}
			}
			finally
			{
				store.CloseCategory();
			}
		}

		var defaultCategory = DefaultThemeGuid;
		if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref defaultCategory, ReadOnlyWithDefaults)))
		{
			try
			{
				var ci = new ColorableItemInfo[1];
				if (ErrorHandler.Succeeded(store.GetItem("urlformat", ci)) && ci[0].bForegroundValid != 0)
					theme.Link = WPFTools.ToWPFColor(DecodeColor(ci[0].crForeground, storeId));
				theme.SourceCode.FontData = store.GetFontInfo()?.ToTypeface(out theme.SourceCode.Size);
			}
			finally
			{
				store.CloseCategory();
			}
		}

		var environmentColors = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
		theme.Grid = GetWpfThemedColor(environmentColors, "ToolWindowContentGrid", true);
		theme.ControlBackground = GetWpfThemedColor(environmentColors, "CommandShelfBackgroundGradientMiddle", true);
		theme.ComboBoxText = GetWpfThemedColor(environmentColors, "ComboBoxText", true);
		theme.ComboBoxBackground = GetWpfThemedColor(environmentColors, "ComboBoxBackground", true);
		theme.ComboBoxBorder = GetWpfThemedColor(environmentColors, "ComboBoxBorder", true);
		theme.ComboBoxGlyph = GetWpfThemedColor(environmentColors, "ComboBoxGlyph", true);
		theme.ComboBoxMouseDownBackground = GetWpfThemedColor(environmentColors, "ComboBoxMouseDownBackground", true);
		theme.ComboBoxMouseDownBorder = GetWpfThemedColor(environmentColors, "ComboBoxMouseDownBorder", true);
		theme.ComboBoxMouseOverBackground = GetWpfThemedColor(environmentColors, "ComboBoxMouseOverBackgroundMiddle1", true);
		theme.ComboBoxMouseOverBorder = GetWpfThemedColor(environmentColors, "ComboBoxMouseOverBorder", true);
		theme.ComboBoxMouseOverGlyph = GetWpfThemedColor(environmentColors, "ComboBoxMouseOverGlyph", true);
		theme.ToolWindowBackground = GetWpfThemedColor(environmentColors, "ToolWindowBackground", true);
		theme.ToolWindowText = GetWpfThemedColor(environmentColors, "ToolWindowText", true);
		// An unset tool window text colour falls back to the system control-text colour.
		if (theme.ToolWindowText == default(System.Windows.Media.Color))
			theme.ToolWindowText = WPFTools.ToWPFColor(System.Drawing.SystemColors.ControlText);

		var popupColors = new Guid("{de7b1121-99a4-4708-aedf-15f40c9b332f}");
		theme.AdvancedListItemSelectionBackground = GetWpfThemedColor(popupColors, "PopupHover", true);
		theme.AdvancedListItemBackground = GetWpfThemedColor(popupColors, "Popup", true);
		// "Popup" is read twice: its background for list items and its foreground for their text.
		theme.AdvancedListItemForeground = GetWpfThemedColor(popupColors, "Popup", false);

		var environmentFont = new Guid("{EE1BE240-4E81-4beb-8EEA-54322B6B1BF5}");
		if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref environmentFont, ReadOnlyWithDefaults)))
		{
			try
			{
				theme.TerminalFontData = store.GetFontInfo()?.ToTypeface(out theme.TerminalFontSize);
			}
			finally
			{
				store.CloseCategory();
			}
		}

		// Without an editor font, the source code font becomes the terminal font, which may itself
		// be null.
		if (theme.SourceCode.FontData == null)
			theme.SourceCode.FontData = theme.TerminalFontData;
		return theme;
	}

	/// <summary>
	/// Fetches the UI shell once and keeps it in uiShell for later calls. ReadThemedColor then
	/// turns a missing colour or a failing call into Color.Empty.
	/// </summary>
	public System.Drawing.Color GetThemedColor(Guid category, string name, bool background)
	{
		if (uiShell == null)
			uiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;
		return ReadThemedColor((IVsUIShell5)uiShell, category, name, background);
	}

	public System.Windows.Media.Color GetWpfThemedColor(Guid category, string name, bool background)
	{
		return WPFTools.ToWPFColor(GetThemedColor(category, name, background));
	}

	private System.Drawing.Color GetSysColor(IVsUIShell2 shell, __VSSYSCOLOREX colorId)
	{
		uint color;
		ErrorHandler.ThrowOnFailure(shell.GetVSSysColorEx((int)colorId, out color));
		return ColorValueToARGB(color);
	}

	/// <summary>
	/// A result of 0xFF000000 and any exception both give Color.Empty, so callers compare against
	/// an empty colour rather than catch.
	/// </summary>
	public static System.Drawing.Color ReadThemedColor(IVsUIShell5 shell, Guid category, string name, bool background)
	{
		try
		{
			uint color = shell.GetThemedColor(ref category, name, background ? (uint)__THEMEDCOLORTYPE.TCT_Background : (uint)__THEMEDCOLORTYPE.TCT_Foreground);
			if (color == 0xFF000000)
				return System.Drawing.Color.Empty;
			return ColorValueToARGB(color);
		}
		catch
		{
			return System.Drawing.Color.Empty;
		}
	}

	/// <summary>
	/// Does the same lookup as ReadThemedColor but returns the raw encoded value, with null in
	/// place of Color.Empty.
	/// </summary>
	public static uint? TryGetThemedColor(IVsUIShell5 shell, Guid category, string name, bool background)
	{
		try
		{
			uint color = shell.GetThemedColor(ref category, name, background ? (uint)__THEMEDCOLORTYPE.TCT_Background : (uint)__THEMEDCOLORTYPE.TCT_Foreground);
			if (color == 0xFF000000)
				return null;
			return color;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Plain and selected text come from the text editor category, or from the version's theme
	/// category if that cannot be opened. The four memory items then come from the theme category,
	/// with Plain Text as their fallback pair. Without a stored font the view uses Consolas at 10
	/// pt, which is 10 × 96 / 72 ≈ 13.33 device-independent units.
	/// </summary>
	public EditorTheme GetMemoryViewTheme()
	{
		var storeId = GetThemeGuid();
		EditorTheme result = default(EditorTheme);

		var store = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
		var textEditorCategory = TextEditorCategoryGuid;
		// Stays the default pair when the store is null or neither category opens, and is still
		// passed to the memory items as their fallback.
		ColorPair defaultFGBG = default(ColorPair);
		if (store != null)
		{
			if (ErrorHandler.Succeeded(store.OpenCategory(ref textEditorCategory, ReadOnlyWithDefaults)) || ErrorHandler.Succeeded(store.OpenCategory(ref storeId, ReadOnlyWithDefaults)))
			{
				try
				{
					defaultFGBG = GetGradientColor(store, "Plain Text", textEditorCategory, System.Drawing.Color.Black, System.Drawing.Color.White);
					result.Selection = GetGradientColor(store, "Selected Text", textEditorCategory, System.Drawing.SystemColors.HighlightText, System.Drawing.SystemColors.Highlight).ToBrushPair(default, default);
				}
				finally
				{
					store.CloseCategory();
				}
			}
		}

		if (store != null && store.OpenCategory(ref storeId, ReadOnlyWithDefaults) == VSConstants.S_OK)
		{
			try
			{
				result.Address = GetGradientColor(store, "Memory Address", storeId, System.Drawing.Color.Black, System.Drawing.Color.White, defaultFGBG).ToBrushPair(default, default);
				result.Data = GetGradientColor(store, "Memory Data", storeId, System.Drawing.Color.Black, System.Drawing.Color.White, defaultFGBG).ToBrushPair(default, default);
				result.ChangedData = GetGradientColor(store, "Memory Changed", storeId, System.Drawing.Color.Red, System.Drawing.Color.White, defaultFGBG).ToBrushPair(default, default);
				result.UnreadableData = GetGradientColor(store, "Memory Unreadable", storeId, System.Drawing.Color.DarkGray, System.Drawing.Color.White, defaultFGBG).ToBrushPair(default, default);

				var font = store.GetFontInfo();
				if (font != null)
				{
					result.Font = font.ToTypeface(out result.FontSize);
				}
				else
				{
					result.Font = new System.Windows.Media.Typeface("Consolas");
					result.FontSize = 10 * 96.0 / 72;
				}
			}
			finally
			{
				store.CloseCategory();
			}
		}

		return result;
	}

	/// <summary>
	/// Starts from the shell's system colours for tooltips and hyperlinks. When the shell also
	/// offers IVsUIShell5, themed environment and list colours overwrite them; otherwise the list
	/// colours stay default. The font is read with GetFontInfo's throwing option, so a null store,
	/// a failed open or missing font settings end in the empty catch and leave FontTypeface null
	/// and FontSize 0.
	/// </summary>
	public ThemeColors GetThemeColors()
	{
		var store = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
		ThemeColors result = default(ThemeColors);

		var shell2 = (IVsUIShell2)GetService(typeof(SVsUIShell));
		result.ToolTipBackground = WPFTools.ToWPFColor(GetSysColor(shell2, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BACKGROUND));
		result.ToolTipText = WPFTools.ToWPFColor(GetSysColor(shell2, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_TEXT));
		result.ToolTipBorder = WPFTools.ToWPFColor(GetSysColor(shell2, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BORDER));
		result.HyperlinkText = WPFTools.ToWPFColor(GetSysColor(shell2, __VSSYSCOLOREX.VSCOLOR_PANEL_HYPERLINK));
		result.ListItemBackground = default(System.Windows.Media.Color);
		result.ListItemForeground = default(System.Windows.Media.Color);
		result.ListItemSelectedBackground = default(System.Windows.Media.Color);
		result.ListItemSelectedForeground = default(System.Windows.Media.Color);

		var shell5 = shell2 as IVsUIShell5;
		if (shell5 != null)
		{
			var environmentColors = new Guid("624ed9c3-bdfd-41fa-96c3-7c824ea32e3d");
			result.ToolTipBackground = WPFTools.ToWPFColor(ReadThemedColor(shell5, environmentColors, "ToolTip", true));
			result.ToolTipText = WPFTools.ToWPFColor(ReadThemedColor(shell5, environmentColors, "ToolTip", false));
			result.ToolTipBorder = WPFTools.ToWPFColor(ReadThemedColor(shell5, environmentColors, "ToolTipBorder", true));
			result.HyperlinkText = WPFTools.ToWPFColor(ReadThemedColor(shell5, environmentColors, "PanelHyperlink", true));

			var listColors = new Guid("92d153ee-57d7-431f-a739-0931ca3f7f70");
			result.ListItemBackground = WPFTools.ToWPFColor(ReadThemedColor(shell5, listColors, "ListItem", true));
			result.ListItemForeground = WPFTools.ToWPFColor(ReadThemedColor(shell5, listColors, "ListItem", false));
			result.ListItemSelectedBackground = WPFTools.ToWPFColor(ReadThemedColor(shell5, listColors, "ListItemSelected", true));
			result.ListItemSelectedForeground = WPFTools.ToWPFColor(ReadThemedColor(shell5, listColors, "ListItemSelected", false));
		}

		try
		{
			var fontCategory = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
			ErrorHandler.ThrowOnFailure(store.OpenCategory(ref fontCategory, ReadOnlyWithDefaults));
			try
			{
				result.FontTypeface = store.GetFontInfo(true).ToTypeface(out result.FontSize);
			}
			finally
			{
				store.CloseCategory();
			}
		}
		catch
		{
		}
		return result;
	}

	/// <summary>
	/// Reads the output window's font and plain-text foreground. Any failure, including a null
	/// store, is logged, and the method returns whatever was set before the failure, so Typeface
	/// may be null.
	/// </summary>
	public OutputWindowColors GetOutputWindowColors()
	{
		OutputWindowColors result = default(OutputWindowColors);
		try
		{
			var store = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
			Diagnostics2.Log.Info("Querying output window style...");
			var outputCategory = new Guid("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}");
			ErrorHandler.ThrowOnFailure(store.OpenCategory(ref outputCategory, ReadOnlyWithDefaults));
			try
			{
				result.Typeface = store.GetFontInfo(true).ToTypeface(out result.FontSize);
				result.TextBrush = GetGradientColor(store, "Plain Text", outputCategory, System.Drawing.Color.Black, System.Drawing.Color.White).ToBrushPair(default, default).Foreground;
			}
			finally
			{
				store.CloseCategory();
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to query output window colors");
		}
		return result;
	}

	/// <summary>
	/// Maps a highlight kind to the name of a colourable item; Macro and MacroWrite share one item.
	/// Any other kind, or a missing DTE, gives an empty pair. Secondary holds the background and
	/// Primary the foreground, and each is left default when the item marks it invalid.
	/// </summary>
	ColorPair GetReferenceHighlightColors(CodeReferenceHighlightKind kind)
	{
		string name;
		switch (kind)
		{
			case CodeReferenceHighlightKind.Normal:
				name = "DravidorCppNormalRef"; break;
			case CodeReferenceHighlightKind.Write:
				name = "DravidorCppWriteRef"; break;
			case CodeReferenceHighlightKind.Macro:
			case CodeReferenceHighlightKind.MacroWrite:
				name = "DravidorCppMacroRef"; break;
			default:
				return default(ColorPair);
		}

		var dte = package.DTE;
		if (dte == null)
			return default(ColorPair);

		var item = FontColorCacheResetter.GetColorableItem(dte, package, name);
		var storeId = GetThemeGuid();
		var result = default(ColorPair);
		if (item.bBackgroundValid != 0)
			result.Secondary = WPFTools.ToWPFColor(DecodeColor(item.crBackground, storeId));
		if (item.bForegroundValid != 0)
			result.Primary = WPFTools.ToWPFColor(DecodeColor(item.crForeground, storeId));
		return result;
	}

	/// <summary>
	/// The reference-highlight brushes and the suggestion popup theme are built inside lambdas, so
	/// the colours and font are read each time the engine invokes them, not at registration.
	/// </summary>
	public void RegisterThemes(Dravidor.GUI.Portable.Services.PortableGUIService service)
	{
		service.ThemingEngine.RegisterDynamicColoredBlockBrushProvider<CodeReferenceHighlightKind>(() =>
		{
			var brushes = new Dravidor.GUI.Portable.Controls.Specialized.TypedColoredTextBlockBrushes<CodeReferenceHighlightKind>();
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.None] = new Dravidor.GUI.Portable.Controls.Specialized.ColoredTextBlockBrushes.BrushPair();
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.Normal] = GetReferenceHighlightColors(CodeReferenceHighlightKind.Normal).ToBrushPair(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.Yellow);
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.Write] = GetReferenceHighlightColors(CodeReferenceHighlightKind.Write).ToBrushPair(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.Red);
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.Macro] = GetReferenceHighlightColors(CodeReferenceHighlightKind.Macro).ToBrushPair(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray);
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.MacroWrite] = GetReferenceHighlightColors(CodeReferenceHighlightKind.MacroWrite).ToBrushPair(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.LightGray);
			// Inactive text has no colours of its own and is drawn at half transparency.
			brushes.BrushesByType[(int)CodeReferenceHighlightKind.InactiveText] = new Dravidor.GUI.Portable.Controls.Specialized.ColoredTextBlockBrushes.BrushPair(null, null)
			{
				Transparency = 0.5
			};
			return brushes;
		}
		);

		service.ThemingEngine.RegisterDefaultChunkFactory<GardaTec.Suggestions.CodeSuggestionPopupTheme>(() =>
		{
			var colors = GetThemeColors();
			var theme = new GardaTec.Suggestions.CodeSuggestionPopupTheme()
			{
				Font = WPFTools.ToPortableFont(colors.FontTypeface, colors.FontSize),
			};
			// Falls back to 200 when there is no package or no language service instance.
			theme.MaxHeight = package?.GetCppLanguageServiceInstance()?.Settings.CodeCompletion.MaximumSuggestionPopupHeight ?? 200;
			return theme;
		});
	}

	/// <summary>
	/// The editor's colours and the IDE's environment colours as the language service's windows
	/// and popups draw with them (GetFontColorTheme in System.Drawing values); the command window
	/// font is the environment font.
	/// </summary>
	public GalleRio.CppEngine.CodeVisualSettings GetCodeVisualSettings()
	{
		var theme = GetFontColorTheme();
		var result = new GalleRio.CppEngine.CodeVisualSettings
		{
			TextEditorBackground = theme.SourceCode.TextEditorBackground.ToWinformsColor(),
			NormalText = theme.SourceCode.NormalText.ToWinformsColor(),
			Keyword = theme.SourceCode.Keyword.ToWinformsColor(),
			String = theme.SourceCode.String.ToWinformsColor(),
			Comment = theme.SourceCode.Comment.ToWinformsColor(),
			SelectionBackground = theme.SelectionBackground.ToWinformsColor(),
			SelectionForeground = theme.SelectionForeground.ToWinformsColor(),
			Link = theme.Link.ToWinformsColor(),
			Grid = theme.Grid.ToWinformsColor(),
			ControlBackground = theme.ControlBackground.ToWinformsColor(),
			ComboBoxText = theme.ComboBoxText.ToWinformsColor(),
			ComboBoxBackground = theme.ComboBoxBackground.ToWinformsColor(),
			ComboBoxBorder = theme.ComboBoxBorder.ToWinformsColor(),
			ComboBoxMouseDownBackground = theme.ComboBoxMouseDownBackground.ToWinformsColor(),
			ComboBoxMouseDownBorder = theme.ComboBoxMouseDownBorder.ToWinformsColor(),
			ComboBoxMouseOverBackground = theme.ComboBoxMouseOverBackground.ToWinformsColor(),
			ComboBoxMouseOverBorder = theme.ComboBoxMouseOverBorder.ToWinformsColor(),
			ComboBoxGlyph = theme.ComboBoxGlyph.ToWinformsColor(),
			ComboBoxMouseOverGlyph = theme.ComboBoxMouseOverGlyph.ToWinformsColor(),
			ToolWindowText = theme.ToolWindowText.ToWinformsColor(),
			ToolWindowBackground = theme.ToolWindowBackground.ToWinformsColor(),
			AdvancedListItemSelectionBackground = theme.AdvancedListItemSelectionBackground.ToWinformsColor(),
			AdvancedListItemBackground = theme.AdvancedListItemBackground.ToWinformsColor(),
			AdvancedListItemForeground = theme.AdvancedListItemForeground.ToWinformsColor(),
		};
		// Without an environment font, CommandWindowFont is left unset.
		if (theme.TerminalFontData != null)
			result.CommandWindowFont = theme.TerminalFontData.ToWinformsFont(theme.TerminalFontSize);
		return result;
	}

	/// <summary>
	/// The memory windows' colours and font (GetMemoryViewTheme).
	/// </summary>
	public GalleRio.CppEngine.MemoryVisualSettings GetMemoryVisualSettings()
	{
		var theme = GetMemoryViewTheme();
		return new GalleRio.CppEngine.MemoryVisualSettings
		{
			Address = ToColorPair(theme.Address),
			Data = ToColorPair(theme.Data),
			ChangedData = ToColorPair(theme.ChangedData),
			UnreadableData = ToColorPair(theme.UnreadableData),
			Selection = ToColorPair(theme.Selection),
			Font = theme.Font,
			FontSize = theme.FontSize,
		};
	}

	static GalleRio.CppEngine.ColorPair ToColorPair(Dravidor.GUI.Portable.Controls.Specialized.ColoredTextBlockBrushes.BrushPair brushes)
	{
		return new GalleRio.CppEngine.ColorPair { Foreground = brushes.Foreground, Background = brushes.Background };
	}

	/// <summary>
	/// The output window's text brush and font (GetOutputWindowColors); no font when the settings
	/// cannot be read.
	/// </summary>
	public GalleRio.CppEngine.OutputWindowVisualSettings GetOutputWindowVisualSettings()
	{
		var colors = GetOutputWindowColors();
		var result = new GalleRio.CppEngine.OutputWindowVisualSettings { TextColors = new GalleRio.CppEngine.ColorPair { Foreground = colors.TextBrush } };
		if (colors.Typeface != null)
			result.Font = colors.Typeface.ToWinformsFont(colors.FontSize);
		return result;
	}

	/// <summary>
	/// The completion list's and tooltips' colours and font, from the IDE's themed list and tooltip
	/// colours (GetThemeColors).
	/// </summary>
	public GalleRio.CppEngine.CodeCompletionVisualSettings GetCompletionVisualSettings()
	{
		var colors = GetThemeColors();
		var result = new GalleRio.CppEngine.CodeCompletionVisualSettings
		{
			ListColor = colors.ListItemBackground.ToWinformsColor(),
			ListTextColor = colors.ListItemForeground.ToWinformsColor(),
			SelectedTextBackground = colors.ListItemSelectedBackground.ToWinformsColor(),
			SelectedTextColor = colors.ListItemSelectedForeground.ToWinformsColor(),
			ToolTipColor = colors.ToolTipBackground.ToWinformsColor(),
			ToolTipFrame = colors.ToolTipBorder.ToWinformsColor(),
			ToolTipText = colors.ToolTipText.ToWinformsColor(),
			HyperlinkColor = colors.HyperlinkText.ToWinformsColor(),
		};
		if (colors.FontTypeface != null)
			result.Font = colors.FontTypeface.ToWinformsFont(colors.FontSize);
		return result;
	}

	/// <summary>
	/// The colours of highlighted symbol references (the language service's colourable items);
	/// false for a kind without colours of its own or when neither colour is set.
	/// </summary>
	public bool GetSymbolResultHighlightColors(GalleRio.IntelliSense.HighlightBrushType type, out System.Drawing.Color backColor, out System.Drawing.Color foreColor)
	{
		CodeReferenceHighlightKind kind;
		switch (type)
		{
			case GalleRio.IntelliSense.HighlightBrushType.Normal:
				kind = CodeReferenceHighlightKind.Normal; break;
			case GalleRio.IntelliSense.HighlightBrushType.Write:
				kind = CodeReferenceHighlightKind.Write; break;
			case GalleRio.IntelliSense.HighlightBrushType.Macro:
				kind = CodeReferenceHighlightKind.Macro; break;
			case GalleRio.IntelliSense.HighlightBrushType.MacroWrite:
				kind = CodeReferenceHighlightKind.MacroWrite; break;
			default:
				backColor = foreColor = default(System.Drawing.Color);
				return false;
		}

		var pair = GetReferenceHighlightColors(kind);
		backColor = pair.Secondary.ToWinformsColor();
		foreColor = pair.Primary.ToWinformsColor();
		return pair.Primary != default(System.Windows.Media.Color) || pair.Secondary != default(System.Windows.Media.Color);
	}

	/// <summary>
	/// Holds the completion list and tooltip values as GetThemeColors fills them. FontSize is in
	/// device-independent units, from StoredFont.ToTypeface.
	/// </summary>
	public struct ThemeColors
	{
		public System.Windows.Media.Typeface FontTypeface;
		public double FontSize;
		public System.Windows.Media.Color ListItemBackground;
		public System.Windows.Media.Color ListItemForeground;
		public System.Windows.Media.Color ListItemSelectedBackground;
		public System.Windows.Media.Color ListItemSelectedForeground;
		public System.Windows.Media.Color ToolTipBackground;
		public System.Windows.Media.Color ToolTipBorder;
		public System.Windows.Media.Color ToolTipText;
		public System.Windows.Media.Color HyperlinkText;
	}
}

/// <summary>
/// Reads the font of the currently open font-and-colour category.
/// </summary>
internal static class FontStorageExtensions
{
	/// <summary>
	/// Returns a font only when the call succeeds and both the face name and the point size are
	/// marked valid. A failed call returns null, or throws when throwOnEnvironmentSettingsMissing
	/// is set. A successful call with either field invalid returns null even then.
	/// </summary>
	public static StoredFont GetFontInfo(this IVsFontAndColorStorage self, bool throwOnEnvironmentSettingsMissing = false)
	{
		var lf = new LOGFONTW[1];
		var fi = new FontInfo[1];
		var result = self.GetFont(lf, fi);

		if (ErrorHandler.Succeeded(result))
		{
			if (fi[0].bFaceNameValid != 0 && fi[0].bPointSizeValid != 0)
				return new StoredFont(lf[0], fi[0]);
		}
		else if(throwOnEnvironmentSettingsMissing)
			ErrorHandler.ThrowOnFailure(result);
		return null;
	}

	/// <summary>
	/// Holds the raw font records from storage so they can be turned into a WinForms font or a WPF
	/// typeface.
	/// </summary>
	public class StoredFont
	{
		LOGFONTW lf;
		FontInfo fi;

		public StoredFont(LOGFONTW lf, FontInfo fi)
		{
			this.lf = lf;
			this.fi = fi;
		}

		/// <summary>
		/// Keeps the family and style from the LOGFONTW but takes the size from the point size,
		/// because the System.Drawing.Font constructor without a unit measures in points.
		/// </summary>
		public System.Drawing.Font ToDrawingFont()
		{
			var font = System.Drawing.Font.FromLogFont(lf);
			font = new System.Drawing.Font(font.FontFamily, fi.wPointSize, font.Style);
			return font;
		}


		/// <summary>
		/// Uses only the face name for the typeface, so the stored weight and style are not carried
		/// over.
		/// </summary>
		public System.Windows.Media.Typeface ToTypeface(out double emSize)
		{
			emSize = fi.wPointSize * 96.0 / 72;	//At 72 DPI, 10 pt = 13 1/3 = 10*96/72 DIP
			return new System.Windows.Media.Typeface(fi.bstrFaceName);
		}
	}
}
