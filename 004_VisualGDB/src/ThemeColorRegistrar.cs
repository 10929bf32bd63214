using System;
using System.Linq;

internal static class ThemeColorRegistrar
{
public static void ApplyThemeColors(Dravidor.GUI.Portable.Services.PortableGUIService embeddedInVS, System.Nullable<System.Windows.Media.Color> controlTextColor = null) {
// Without an explicit colour, the current application's control text brush is used. This yields
// null when there is no application or the resource is not a SolidColorBrush.
if ((! controlTextColor.HasValue))
controlTextColor = (( System.Windows.Application.Current?.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey)) as System.Windows.Media.SolidColorBrush)?.Color;

System.Nullable<bool> isBrightText = null;


// Text brighter than 0.5 means a dark background, so the lighter colour set is used below. When no
// colour can be found, isBrightText stays null and the darker set applies.
if (controlTextColor.HasValue)
isBrightText = (Dravidor.GUI.Portable.Tools.GUITools.GetBrightness(controlTextColor.Value) > 0.5);


Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<GardaTec.Terminal.SpecialTerminalColor> terminalColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<GardaTec.Terminal.SpecialTerminalColor>("Terminal", ThemeColorScope.Default);


System.Windows.Media.Color gc1 = Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x45A73B);
System.Windows.Media.Color lightRed = Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0xE83942);
System.Windows.Media.Color gray = Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x808000);

terminalColors.SetColor(GardaTec.Terminal.SpecialTerminalColor.FailedCommand,lightRed);
terminalColors.SetColor(GardaTec.Terminal.SpecialTerminalColor.SuccessfulCommand,gc1);
terminalColors.SetColor(GardaTec.Terminal.SpecialTerminalColor.HighlightedMessage,Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x474A15));
terminalColors.SetColor(GardaTec.Terminal.SpecialTerminalColor.SearchMatch,Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x474A15));



Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<ZalmeZa.Tools.DiffTextKind> diffColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<ZalmeZa.Tools.DiffTextKind>("Diff", ThemeColorScope.Default);
diffColors.SetColor(ZalmeZa.Tools.DiffTextKind.New,gc1);
diffColors.SetColor(ZalmeZa.Tools.DiffTextKind.Removed,lightRed);


Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<DiffLineStatus> diffLineStatusColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<DiffLineStatus>("Diff Line Status", ThemeColorScope.Default);
diffLineStatusColors.SetColor(DiffLineStatus.Added, gc1);
diffLineStatusColors.SetColor(DiffLineStatus.AddedDragged, gc1);
diffLineStatusColors.SetColor(DiffLineStatus.Deleted, lightRed);
diffLineStatusColors.SetColor(DiffLineStatus.DeletedDragged, lightRed);
diffLineStatusColors.SetColor(DiffLineStatus.Deferred, gray);

// The scroll-bar marks of a reviewed change: added lines and inserted text in the added green,
// deleted lines and text in the removed red, modified and mixed rows in the deferred colour.
Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType> diffOverlayColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType>("Editor\\Side Bars\\Changes", ThemeColorScope.Default);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.AddedLines, gc1);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.InsertedText, gc1);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.DeletedLines, lightRed);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.DeletedText, lightRed);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.ModifiedText, gray);
diffOverlayColors.SetColor(Dravidor.GUI.Portable.AdvancedEditor.DiffOverlayType.Mixed, gray);



Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<DependencyProblemKind> dependencyProblemColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<DependencyProblemKind>("Status", ThemeColorScope.Default);
dependencyProblemColors.SetColor(DependencyProblemKind.Warning,System.Windows.Media.Colors.Red);



embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<ByteKind>("Editor\\Hex", ThemeColorScope.Default)
.SetColor(ByteKind.Unknown,System.Windows.Media.Colors.Red);

Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<BrushKind> highlightPalette = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<BrushKind>("Highlight Colors\\Advanced", ThemeColorScope.Default);


Dravidor.GUI.Portable.Theming.IEditableEnumColorCollection<CursorLocation> scrollBarColors = embeddedInVS.ThemingEngine.CommonColors.RegisterEnum<CursorLocation>("Editor\\Side Bars\\Scroll Bar", ThemeColorScope.Default);
scrollBarColors.SetColor(CursorLocation.ThumbHover, System.Windows.Media.Colors.Red);



if (isBrightText.GetValueOrDefault())
{
dependencyProblemColors.SetColor(DependencyProblemKind.Inline, System.Windows.Media.Colors.Cyan);
dependencyProblemColors.SetColor(DependencyProblemKind.Modified, System.Windows.Media.Colors.Yellow);
scrollBarColors.SetColor(CursorLocation.ScrollIndicator, System.Windows.Media.Colors.Yellow);
dependencyProblemColors.SetColor(DependencyProblemKind.Unchanged, System.Windows.Media.Colors.LightGreen);
highlightPalette.SetColor(BrushKind.OkButtonBrush,Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x787200));
scrollBarColors.SetColor(CursorLocation.Slider, Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x787200));
}
else
{
dependencyProblemColors.SetColor(DependencyProblemKind.Inline, System.Windows.Media.Colors.DarkCyan);
dependencyProblemColors.SetColor(DependencyProblemKind.Modified, System.Windows.Media.Colors.DarkGoldenrod);
scrollBarColors.SetColor(CursorLocation.ScrollIndicator, System.Windows.Media.Colors.DarkGoldenrod);
dependencyProblemColors.SetColor(DependencyProblemKind.Unchanged, System.Windows.Media.Colors.DarkGreen);
highlightPalette.SetColor(BrushKind.OkButtonBrush,Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0xFFFA77));
scrollBarColors.SetColor(CursorLocation.Slider, Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0xFFFA77));
}


// This colour is the same for both brightness cases.
dependencyProblemColors.SetColor(DependencyProblemKind.NotShown, System.Windows.Media.Colors.DarkOliveGreen);


// Each factory starts from the theme's own defaults, and GetTextBrush overrides a field only when
// the application supplies that resource.
embeddedInVS.ThemingEngine.
RegisterDefaultChunkFactory<Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme>(delegate
{
Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme = new Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme();
GetTextBrush(ref theme.Background, Dravidor.GUI.Portable.CommonThemeKeys.ScrollBar.FillBrushKey);
GetTextBrush(ref theme.ThumbColor, Dravidor.GUI.Portable.CommonThemeKeys.ScrollBar.ThumbBrushKey);
GetTextBrush(ref theme.ButtonColor, Dravidor.GUI.Portable.CommonThemeKeys.ScrollBar.GlyphBrushKey);
GetTextBrush(ref theme.ThumbHoverColor, Dravidor.GUI.Portable.CommonThemeKeys.ScrollBar.HoverThumbBrushKey);
GetTextBrush(ref theme.ButtonHoverColor, Dravidor.GUI.Portable.CommonThemeKeys.ScrollBar.HoverGlyphBrushKey);
return theme;
});


embeddedInVS.ThemingEngine.RegisterDefaultChunkFactory<Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme>(delegate
{
Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme theme = new Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme();
GetTextBrush(ref theme.Background, Dravidor.GUI.Portable.CommonThemeKeys.Control.FillBrushKey);
GetTextBrush(ref theme.Foreground, Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey);
GetTextBrush(ref theme.TextHighlight, Dravidor.GUI.Portable.CommonThemeKeys.ListBoxItem.SelectedFillBrushKey);
GetTextBrush(ref theme.LineNumberText, Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey);

// Nulls are assigned explicitly so that edited lines get no border or fill, whatever the theme
// class defaults to.
theme.EditedLineBorder = null;
theme.EditedLineFill = null;

return theme;
});
// Clearing the cache makes computed items pick up the registrations made above instead of stale
// values.
embeddedInVS.ThemingEngine.ResetComputedItemCache();
}

/// <summary>
/// The brush is left unchanged when the key is absent, there is no current application, or the
/// resource is not a Brush.
/// </summary>
static void GetTextBrush(ref System.Windows.Media.Brush brush, object key)
{
System.Windows.Media.Brush br = (System.Windows.Application.Current?.TryFindResource(key) ) as System.Windows.Media.Brush;
if (br != null)
brush = br;
}
}
