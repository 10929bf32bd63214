/*
 * Hands out Visual Studio theme resource keys as instance properties of one nested class, so code
 * holding a BrushKeys object reaches a key by property name instead of through the static
 * VsBrushes type. Each of the 550 brush properties forwards to the matching VsBrushes key whenever
 * it is read. Three font entries return fixed strings and two entries return null. Nothing here
 * stores a value, so properties can be read in any order and any number of times.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Being static, the outer class cannot be created and has no members of its own. It only groups
/// the nested provider, which consumers name as ThemeKeyCatalog.BrushKeys. Renaming either class
/// changes that qualified name at every use site.
/// </summary>
static class ThemeKeyCatalog
{
    /// <summary>
    /// Non-static and without a constructor of its own, so it gets the implicit parameterless one
    /// and callers create it with new. Every member is an instance property that only reads static
    /// library data. A WPF binding path can target instance properties like these directly, while
    /// reaching the static VsBrushes members from XAML needs x:Static.
    /// </summary>
    public class BrushKeys : ThemeKeyProviderBase
    {
        #region ColorAndFontSupport

        /// <summary>
        /// In the brush section each property name is the VsBrushes member name with its Key suffix
        /// dropped, so AccentBorder maps to AccentBorderKey. Keeping that rule lets a maintainer
        /// find the source key from the property name alone. The getter is expression-bodied: it
        /// reads VsBrushes each time it is called and keeps no copy, so whatever the library
        /// returns passes through unchanged, typed as object.
        /// </summary>
        public object AccentBorder => VsBrushes.AccentBorderKey;
        /// <summary>
        /// The accent shades Dark, Light, Medium and Pale are four separate keys. No property here
        /// derives one shade from another, so a consumer needing several shades reads each property
        /// on its own.
        /// </summary>
        public object AccentDark => VsBrushes.AccentDarkKey;
        public object AccentLight => VsBrushes.AccentLightKey;
        public object AccentMedium => VsBrushes.AccentMediumKey;
        public object AccentPale => VsBrushes.AccentPaleKey;
        /// <summary>
        /// These names mirror classic window-system color names such as ActiveBorder and
        /// AppWorkspace. They still come from VsBrushes like the rest, so the brush they resolve to
        /// follows the Visual Studio theme, not the operating-system palette.
        /// </summary>
        public object ActiveBorder => VsBrushes.ActiveBorderKey;
        public object ActiveCaption => VsBrushes.ActiveCaptionKey;
        public object AppWorkspace => VsBrushes.AppWorkspaceKey;
        /// <summary>
        /// The auto-hide tab keys come as Begin and End pairs for the normal and mouse-over
        /// background. The combined vertical and horizontal gradient keys for the same tabs are not
        /// here; they sit in the block appended after WizardOrientationPanelText, near the end of
        /// the class.
        /// </summary>
        public object AutoHideResizeGrip => VsBrushes.AutoHideResizeGripKey;
        public object AutoHideTabBackgroundBegin => VsBrushes.AutoHideTabBackgroundBeginKey;
        public object AutoHideTabBackgroundEnd => VsBrushes.AutoHideTabBackgroundEndKey;
        public object AutoHideTabBorder => VsBrushes.AutoHideTabBorderKey;
        public object AutoHideTabMouseOverBackgroundBegin => VsBrushes.AutoHideTabMouseOverBackgroundBeginKey;
        public object AutoHideTabMouseOverBackgroundEnd => VsBrushes.AutoHideTabMouseOverBackgroundEndKey;
        public object AutoHideTabMouseOverBorder => VsBrushes.AutoHideTabMouseOverBorderKey;
        /// <summary>
        /// Mouse-over text and normal text are two keys. A consumer that switches tab text on hover
        /// swaps which property it reads; no single property returns a brush that changes with the
        /// pointer.
        /// </summary>
        public object AutoHideTabMouseOverText => VsBrushes.AutoHideTabMouseOverTextKey;
        public object AutoHideTabText => VsBrushes.AutoHideTabTextKey;
        /// <summary>
        /// Background is a general key with no component prefix. It is a different key from
        /// EnvironmentBackground, ToolWindowBackground and the other prefixed backgrounds further
        /// down.
        /// </summary>
        public object Background => VsBrushes.BackgroundKey;
        /// <summary>
        /// The branded UI keys cover background, border, fill, text and title as five separate
        /// entries. Text and title are distinct keys, so styling them differently needs no extra
        /// logic here.
        /// </summary>
        public object BrandedUIBackground => VsBrushes.BrandedUIBackgroundKey;
        public object BrandedUIBorder => VsBrushes.BrandedUIBorderKey;
        public object BrandedUIFill => VsBrushes.BrandedUIFillKey;
        public object BrandedUIText => VsBrushes.BrandedUITextKey;
        public object BrandedUITitle => VsBrushes.BrandedUITitleKey;
        /// <summary>
        /// The button entries reuse classic face, highlight, shadow and text names. Like the rest,
        /// each one only forwards a key, so the actual color depends on the active theme at lookup
        /// time.
        /// </summary>
        public object ButtonFace => VsBrushes.ButtonFaceKey;
        public object ButtonHighlight => VsBrushes.ButtonHighlightKey;
        public object ButtonShadow => VsBrushes.ButtonShadowKey;
        public object ButtonText => VsBrushes.ButtonTextKey;
        public object CaptionText => VsBrushes.CaptionTextKey;
        /// <summary>
        /// The class designer run is the longest single prefix group in the brush section. Its
        /// entries are listed alphabetically, not grouped by diagram element, so related keys such
        /// as the comment border, fill and text are spread across the run.
        /// </summary>
        public object ClassDesignerClassCompartment => VsBrushes.ClassDesignerClassCompartmentKey;
        public object ClassDesignerClassHeaderBackground => VsBrushes.ClassDesignerClassHeaderBackgroundKey;
        public object ClassDesignerCommentBorder => VsBrushes.ClassDesignerCommentBorderKey;
        public object ClassDesignerCommentShapeBackground => VsBrushes.ClassDesignerCommentShapeBackgroundKey;
        public object ClassDesignerCommentText => VsBrushes.ClassDesignerCommentTextKey;
        public object ClassDesignerCompartmentSeparator => VsBrushes.ClassDesignerCompartmentSeparatorKey;
        public object ClassDesignerConnectionRouteBorder => VsBrushes.ClassDesignerConnectionRouteBorderKey;
        public object ClassDesignerDefaultConnection => VsBrushes.ClassDesignerDefaultConnectionKey;
        public object ClassDesignerDefaultShapeBackground => VsBrushes.ClassDesignerDefaultShapeBackgroundKey;
        public object ClassDesignerDefaultShapeBorder => VsBrushes.ClassDesignerDefaultShapeBorderKey;
        public object ClassDesignerDefaultShapeSubtitle => VsBrushes.ClassDesignerDefaultShapeSubtitleKey;
        public object ClassDesignerDefaultShapeText => VsBrushes.ClassDesignerDefaultShapeTextKey;
        public object ClassDesignerDefaultShapeTitle => VsBrushes.ClassDesignerDefaultShapeTitleKey;
        /// <summary>
        /// Title text and title background are separate keys, as are shape text and shape
        /// background. A consumer painting a title bar on a designer shape reads both properties.
        /// </summary>
        public object ClassDesignerDefaultShapeTitleBackground => VsBrushes.ClassDesignerDefaultShapeTitleBackgroundKey;
        public object ClassDesignerDelegateCompartment => VsBrushes.ClassDesignerDelegateCompartmentKey;
        public object ClassDesignerDelegateHeader => VsBrushes.ClassDesignerDelegateHeaderKey;
        public object ClassDesignerDiagramBackground => VsBrushes.ClassDesignerDiagramBackgroundKey;
        public object ClassDesignerEmphasisBorder => VsBrushes.ClassDesignerEmphasisBorderKey;
        public object ClassDesignerEnumHeader => VsBrushes.ClassDesignerEnumHeaderKey;
        public object ClassDesignerFieldAssociation => VsBrushes.ClassDesignerFieldAssociationKey;
        /// <summary>
        /// Only a gradient end key exists for the class designer; this block has no matching begin
        /// key. Consumers that need a start color take it from elsewhere.
        /// </summary>
        public object ClassDesignerGradientEnd => VsBrushes.ClassDesignerGradientEndKey;
        public object ClassDesignerInheritance => VsBrushes.ClassDesignerInheritanceKey;
        public object ClassDesignerInterfaceCompartment => VsBrushes.ClassDesignerInterfaceCompartmentKey;
        public object ClassDesignerInterfaceHeader => VsBrushes.ClassDesignerInterfaceHeaderKey;
        public object ClassDesignerLasso => VsBrushes.ClassDesignerLassoKey;
        public object ClassDesignerLollipop => VsBrushes.ClassDesignerLollipopKey;
        public object ClassDesignerPropertyAssociation => VsBrushes.ClassDesignerPropertyAssociationKey;
        public object ClassDesignerReferencedAssemblyBorder => VsBrushes.ClassDesignerReferencedAssemblyBorderKey;
        public object ClassDesignerResizingShapeBorder => VsBrushes.ClassDesignerResizingShapeBorderKey;
        public object ClassDesignerShapeBorder => VsBrushes.ClassDesignerShapeBorderKey;
        public object ClassDesignerShapeShadow => VsBrushes.ClassDesignerShapeShadowKey;
        public object ClassDesignerTempConnection => VsBrushes.ClassDesignerTempConnectionKey;
        public object ClassDesignerTypedef => VsBrushes.ClassDesignerTypedefKey;
        public object ClassDesignerTypedefHeader => VsBrushes.ClassDesignerTypedefHeaderKey;
        public object ClassDesignerUnresolvedText => VsBrushes.ClassDesignerUnresolvedTextKey;
        public object ClassDesignerVBModuleCompartment => VsBrushes.ClassDesignerVBModuleCompartmentKey;
        public object ClassDesignerVBModuleHeader => VsBrushes.ClassDesignerVBModuleHeaderKey;
        /// <summary>
        /// The combo box keys split by state: normal, disabled, mouse down, mouse over and popup,
        /// each with its own background, border or glyph entry. The drop-down block further down
        /// has the same seventeen suffixes one for one.
        /// </summary>
        public object ComboBoxBackground => VsBrushes.ComboBoxBackgroundKey;
        public object ComboBoxBorder => VsBrushes.ComboBoxBorderKey;
        public object ComboBoxDisabledBackground => VsBrushes.ComboBoxDisabledBackgroundKey;
        public object ComboBoxDisabledBorder => VsBrushes.ComboBoxDisabledBorderKey;
        public object ComboBoxDisabledGlyph => VsBrushes.ComboBoxDisabledGlyphKey;
        public object ComboBoxGlyph => VsBrushes.ComboBoxGlyphKey;
        public object ComboBoxMouseDownBackground => VsBrushes.ComboBoxMouseDownBackgroundKey;
        public object ComboBoxMouseDownBorder => VsBrushes.ComboBoxMouseDownBorderKey;
        /// <summary>
        /// Alphabetical order lists the four hover stops as Begin, End, Middle1, Middle2. Painted
        /// across a gradient the stops run Begin, Middle1, Middle2, End, so a consumer building
        /// stops from these four properties must reorder them and not rely on the listing order.
        /// </summary>
        public object ComboBoxMouseOverBackgroundBegin => VsBrushes.ComboBoxMouseOverBackgroundBeginKey;
        public object ComboBoxMouseOverBackgroundEnd => VsBrushes.ComboBoxMouseOverBackgroundEndKey;
        public object ComboBoxMouseOverBackgroundMiddle1 => VsBrushes.ComboBoxMouseOverBackgroundMiddle1Key;
        public object ComboBoxMouseOverBackgroundMiddle2 => VsBrushes.ComboBoxMouseOverBackgroundMiddle2Key;
        public object ComboBoxMouseOverBorder => VsBrushes.ComboBoxMouseOverBorderKey;
        public object ComboBoxMouseOverGlyph => VsBrushes.ComboBoxMouseOverGlyphKey;
        /// <summary>
        /// The popup background has only Begin and End stops, while the mouse-over background above
        /// has four. The combined keys for both appear in the appended block near the end of the
        /// class.
        /// </summary>
        public object ComboBoxPopupBackgroundBegin => VsBrushes.ComboBoxPopupBackgroundBeginKey;
        public object ComboBoxPopupBackgroundEnd => VsBrushes.ComboBoxPopupBackgroundEndKey;
        public object ComboBoxPopupBorder => VsBrushes.ComboBoxPopupBorderKey;
        /// <summary>
        /// The command bar group spans the whole bar: border, check box, drag handle, gradients,
        /// hover and selection states, menus, mouse states, the options button, text states and
        /// toolbar parts. Every entry forwards one key; none combines or chooses between others.
        /// </summary>
        public object CommandBarBorder => VsBrushes.CommandBarBorderKey;
        public object CommandBarCheckBox => VsBrushes.CommandBarCheckBoxKey;
        public object CommandBarDragHandle => VsBrushes.CommandBarDragHandleKey;
        public object CommandBarDragHandleShadow => VsBrushes.CommandBarDragHandleShadowKey;
        /// <summary>
        /// The bar gradient has a single Middle stop, not Middle1 and Middle2, so its stops run
        /// Begin, Middle, End. The combined CommandBarGradient and CommandBarHorizontalGradient
        /// keys are in the appended block.
        /// </summary>
        public object CommandBarGradientBegin => VsBrushes.CommandBarGradientBeginKey;
        public object CommandBarGradientEnd => VsBrushes.CommandBarGradientEndKey;
        public object CommandBarGradientMiddle => VsBrushes.CommandBarGradientMiddleKey;
        public object CommandBarHover => VsBrushes.CommandBarHoverKey;
        /// <summary>
        /// Hover-over-selected comes in three keys: the background, the icon and the icon border. A
        /// consumer drawing a hovered, selected command with an icon reads all three.
        /// </summary>
        public object CommandBarHoverOverSelected => VsBrushes.CommandBarHoverOverSelectedKey;
        public object CommandBarHoverOverSelectedIcon => VsBrushes.CommandBarHoverOverSelectedIconKey;
        public object CommandBarHoverOverSelectedIconBorder => VsBrushes.CommandBarHoverOverSelectedIconBorderKey;
        /// <summary>
        /// The menu keys cover the background gradient ends, border, icon column background,
        /// separator and submenu glyph in normal and mouse-over form. The combined menu background
        /// gradient key is in the appended block.
        /// </summary>
        public object CommandBarMenuBackgroundGradientBegin => VsBrushes.CommandBarMenuBackgroundGradientBeginKey;
        public object CommandBarMenuBackgroundGradientEnd => VsBrushes.CommandBarMenuBackgroundGradientEndKey;
        public object CommandBarMenuBorder => VsBrushes.CommandBarMenuBorderKey;
        public object CommandBarMenuIconBackground => VsBrushes.CommandBarMenuIconBackgroundKey;
        public object CommandBarMenuMouseOverSubmenuGlyph => VsBrushes.CommandBarMenuMouseOverSubmenuGlyphKey;
        public object CommandBarMenuSeparator => VsBrushes.CommandBarMenuSeparatorKey;
        public object CommandBarMenuSubmenuGlyph => VsBrushes.CommandBarMenuSubmenuGlyphKey;
        /// <summary>
        /// Mouse-down uses Begin, Middle and End, while mouse-over just below uses Begin, End,
        /// Middle1 and Middle2. These two backgrounds therefore have three and four stops.
        /// </summary>
        public object CommandBarMouseDownBackgroundBegin => VsBrushes.CommandBarMouseDownBackgroundBeginKey;
        public object CommandBarMouseDownBackgroundEnd => VsBrushes.CommandBarMouseDownBackgroundEndKey;
        public object CommandBarMouseDownBackgroundMiddle => VsBrushes.CommandBarMouseDownBackgroundMiddleKey;
        public object CommandBarMouseDownBorder => VsBrushes.CommandBarMouseDownBorderKey;
        public object CommandBarMouseOverBackgroundBegin => VsBrushes.CommandBarMouseOverBackgroundBeginKey;
        public object CommandBarMouseOverBackgroundEnd => VsBrushes.CommandBarMouseOverBackgroundEndKey;
        public object CommandBarMouseOverBackgroundMiddle1 => VsBrushes.CommandBarMouseOverBackgroundMiddle1Key;
        public object CommandBarMouseOverBackgroundMiddle2 => VsBrushes.CommandBarMouseOverBackgroundMiddle2Key;
        /// <summary>
        /// The options button keeps its own background, glyph, mouse-down and mouse-over keys,
        /// separate from the bar's general mouse keys above. Its combined gradients come in
        /// horizontal and vertical forms in the appended block.
        /// </summary>
        public object CommandBarOptionsBackground => VsBrushes.CommandBarOptionsBackgroundKey;
        public object CommandBarOptionsGlyph => VsBrushes.CommandBarOptionsGlyphKey;
        public object CommandBarOptionsMouseDownBackgroundBegin => VsBrushes.CommandBarOptionsMouseDownBackgroundBeginKey;
        public object CommandBarOptionsMouseDownBackgroundEnd => VsBrushes.CommandBarOptionsMouseDownBackgroundEndKey;
        public object CommandBarOptionsMouseDownBackgroundMiddle => VsBrushes.CommandBarOptionsMouseDownBackgroundMiddleKey;
        public object CommandBarOptionsMouseOverBackgroundBegin => VsBrushes.CommandBarOptionsMouseOverBackgroundBeginKey;
        public object CommandBarOptionsMouseOverBackgroundEnd => VsBrushes.CommandBarOptionsMouseOverBackgroundEndKey;
        public object CommandBarOptionsMouseOverBackgroundMiddle1 => VsBrushes.CommandBarOptionsMouseOverBackgroundMiddle1Key;
        public object CommandBarOptionsMouseOverBackgroundMiddle2 => VsBrushes.CommandBarOptionsMouseOverBackgroundMiddle2Key;
        public object CommandBarOptionsMouseOverGlyph => VsBrushes.CommandBarOptionsMouseOverGlyphKey;
        public object CommandBarSelected => VsBrushes.CommandBarSelectedKey;
        public object CommandBarSelectedBorder => VsBrushes.CommandBarSelectedBorderKey;
        public object CommandBarShadow => VsBrushes.CommandBarShadowKey;
        /// <summary>
        /// Command text has four states: active, hover, inactive and selected. Each is its own key,
        /// so code that tracks the state picks which property to read.
        /// </summary>
        public object CommandBarTextActive => VsBrushes.CommandBarTextActiveKey;
        public object CommandBarTextHover => VsBrushes.CommandBarTextHoverKey;
        public object CommandBarTextInactive => VsBrushes.CommandBarTextInactiveKey;
        public object CommandBarTextSelected => VsBrushes.CommandBarTextSelectedKey;
        public object CommandBarToolBarBorder => VsBrushes.CommandBarToolBarBorderKey;
        public object CommandBarToolBarSeparator => VsBrushes.CommandBarToolBarSeparatorKey;
        /// <summary>
        /// The command shelf has background and highlight gradients, each with Begin, Middle and
        /// End. The combined forms of both are in the appended block.
        /// </summary>
        public object CommandShelfBackgroundGradientBegin => VsBrushes.CommandShelfBackgroundGradientBeginKey;
        public object CommandShelfBackgroundGradientEnd => VsBrushes.CommandShelfBackgroundGradientEndKey;
        public object CommandShelfBackgroundGradientMiddle => VsBrushes.CommandShelfBackgroundGradientMiddleKey;
        public object CommandShelfHighlightGradientBegin => VsBrushes.CommandShelfHighlightGradientBeginKey;
        public object CommandShelfHighlightGradientEnd => VsBrushes.CommandShelfHighlightGradientEndKey;
        public object CommandShelfHighlightGradientMiddle => VsBrushes.CommandShelfHighlightGradientMiddleKey;
        /// <summary>
        /// Edit-control hint text, required-field hint text and required-field background are three
        /// separate keys. Link text has normal, hover and pressed forms.
        /// </summary>
        public object ControlEditHintText => VsBrushes.ControlEditHintTextKey;
        public object ControlEditRequiredBackground => VsBrushes.ControlEditRequiredBackgroundKey;
        public object ControlEditRequiredHintText => VsBrushes.ControlEditRequiredHintTextKey;
        public object ControlLinkText => VsBrushes.ControlLinkTextKey;
        public object ControlLinkTextHover => VsBrushes.ControlLinkTextHoverKey;
        public object ControlLinkTextPressed => VsBrushes.ControlLinkTextPressedKey;
        public object ControlOutline => VsBrushes.ControlOutlineKey;
        /// <summary>
        /// Each active data-tip key has an inactive counterpart with the same suffix: background,
        /// border, highlight, highlight text, separator and text, six of each. Adding a key to one
        /// side without the other breaks that symmetry for code that swaps between the sets by
        /// state.
        /// </summary>
        public object DebuggerDataTipActiveBackground => VsBrushes.DebuggerDataTipActiveBackgroundKey;
        public object DebuggerDataTipActiveBorder => VsBrushes.DebuggerDataTipActiveBorderKey;
        public object DebuggerDataTipActiveHighlight => VsBrushes.DebuggerDataTipActiveHighlightKey;
        public object DebuggerDataTipActiveHighlightText => VsBrushes.DebuggerDataTipActiveHighlightTextKey;
        public object DebuggerDataTipActiveSeparator => VsBrushes.DebuggerDataTipActiveSeparatorKey;
        public object DebuggerDataTipActiveText => VsBrushes.DebuggerDataTipActiveTextKey;
        public object DebuggerDataTipInactiveBackground => VsBrushes.DebuggerDataTipInactiveBackgroundKey;
        public object DebuggerDataTipInactiveBorder => VsBrushes.DebuggerDataTipInactiveBorderKey;
        public object DebuggerDataTipInactiveHighlight => VsBrushes.DebuggerDataTipInactiveHighlightKey;
        public object DebuggerDataTipInactiveHighlightText => VsBrushes.DebuggerDataTipInactiveHighlightTextKey;
        public object DebuggerDataTipInactiveSeparator => VsBrushes.DebuggerDataTipInactiveSeparatorKey;
        public object DebuggerDataTipInactiveText => VsBrushes.DebuggerDataTipInactiveTextKey;
        /// <summary>
        /// The designer keys cover the surface background, selection dots, component tray and
        /// watermark as four independent entries.
        /// </summary>
        public object DesignerBackground => VsBrushes.DesignerBackgroundKey;
        public object DesignerSelectionDots => VsBrushes.DesignerSelectionDotsKey;
        public object DesignerTray => VsBrushes.DesignerTrayKey;
        public object DesignerWatermark => VsBrushes.DesignerWatermarkKey;
        /// <summary>
        /// The diagnostic report keys hold page-level header, subtitle and title entries for
        /// secondary and summary pages, three each, plus shared background and text keys used by
        /// neither page type alone.
        /// </summary>
        public object DiagReportBackground => VsBrushes.DiagReportBackgroundKey;
        public object DiagReportSecondaryPageHeader => VsBrushes.DiagReportSecondaryPageHeaderKey;
        public object DiagReportSecondaryPageSubtitle => VsBrushes.DiagReportSecondaryPageSubtitleKey;
        public object DiagReportSecondaryPageTitle => VsBrushes.DiagReportSecondaryPageTitleKey;
        public object DiagReportSummaryPageHeader => VsBrushes.DiagReportSummaryPageHeaderKey;
        public object DiagReportSummaryPageSubtitle => VsBrushes.DiagReportSummaryPageSubtitleKey;
        public object DiagReportSummaryPageTitle => VsBrushes.DiagReportSummaryPageTitleKey;
        public object DiagReportText => VsBrushes.DiagReportTextKey;
        /// <summary>
        /// Dock target keys describe the target's background and border plus button and glyph
        /// parts, each with Begin and End stops. The combined button and glyph gradients are in the
        /// appended block.
        /// </summary>
        public object DockTargetBackground => VsBrushes.DockTargetBackgroundKey;
        public object DockTargetBorder => VsBrushes.DockTargetBorderKey;
        public object DockTargetButtonBackgroundBegin => VsBrushes.DockTargetButtonBackgroundBeginKey;
        public object DockTargetButtonBackgroundEnd => VsBrushes.DockTargetButtonBackgroundEndKey;
        public object DockTargetButtonBorder => VsBrushes.DockTargetButtonBorderKey;
        public object DockTargetGlyphArrow => VsBrushes.DockTargetGlyphArrowKey;
        public object DockTargetGlyphBackgroundBegin => VsBrushes.DockTargetGlyphBackgroundBeginKey;
        public object DockTargetGlyphBackgroundEnd => VsBrushes.DockTargetGlyphBackgroundEndKey;
        public object DockTargetGlyphBorder => VsBrushes.DockTargetGlyphBorderKey;
        /// <summary>
        /// Drop-down keys match the combo box set suffix for suffix, seventeen entries each. This
        /// includes the four-stop mouse-over background whose listing order is Begin, End, Middle1,
        /// Middle2.
        /// </summary>
        public object DropDownBackground => VsBrushes.DropDownBackgroundKey;
        public object DropDownBorder => VsBrushes.DropDownBorderKey;
        public object DropDownDisabledBackground => VsBrushes.DropDownDisabledBackgroundKey;
        public object DropDownDisabledBorder => VsBrushes.DropDownDisabledBorderKey;
        public object DropDownDisabledGlyph => VsBrushes.DropDownDisabledGlyphKey;
        public object DropDownGlyph => VsBrushes.DropDownGlyphKey;
        public object DropDownMouseDownBackground => VsBrushes.DropDownMouseDownBackgroundKey;
        public object DropDownMouseDownBorder => VsBrushes.DropDownMouseDownBorderKey;
        public object DropDownMouseOverBackgroundBegin => VsBrushes.DropDownMouseOverBackgroundBeginKey;
        public object DropDownMouseOverBackgroundEnd => VsBrushes.DropDownMouseOverBackgroundEndKey;
        public object DropDownMouseOverBackgroundMiddle1 => VsBrushes.DropDownMouseOverBackgroundMiddle1Key;
        public object DropDownMouseOverBackgroundMiddle2 => VsBrushes.DropDownMouseOverBackgroundMiddle2Key;
        public object DropDownMouseOverBorder => VsBrushes.DropDownMouseOverBorderKey;
        public object DropDownMouseOverGlyph => VsBrushes.DropDownMouseOverGlyphKey;
        public object DropDownPopupBackgroundBegin => VsBrushes.DropDownPopupBackgroundBeginKey;
        public object DropDownPopupBackgroundEnd => VsBrushes.DropDownPopupBackgroundEndKey;
        public object DropDownPopupBorder => VsBrushes.DropDownPopupBorderKey;
        /// <summary>
        /// DropShadowBackground is the only drop-shadow entry and stands alone between the
        /// drop-down and editor groups.
        /// </summary>
        public object DropShadowBackground => VsBrushes.DropShadowBackgroundKey;
        /// <summary>
        /// The editor expansion keys cover border, fill, link and text for one visual element.
        /// </summary>
        public object EditorExpansionBorder => VsBrushes.EditorExpansionBorderKey;
        public object EditorExpansionFill => VsBrushes.EditorExpansionFillKey;
        public object EditorExpansionLink => VsBrushes.EditorExpansionLinkKey;
        public object EditorExpansionText => VsBrushes.EditorExpansionTextKey;
        /// <summary>
        /// The environment background has a plain key, four gradient stops and two numbered texture
        /// keys. The combined EnvironmentBackgroundTexture and EnvironmentBackgroundGradient keys
        /// are in the appended block, not next to their parts.
        /// </summary>
        public object EnvironmentBackground => VsBrushes.EnvironmentBackgroundKey;
        public object EnvironmentBackgroundGradientBegin => VsBrushes.EnvironmentBackgroundGradientBeginKey;
        public object EnvironmentBackgroundGradientEnd => VsBrushes.EnvironmentBackgroundGradientEndKey;
        public object EnvironmentBackgroundGradientMiddle1 => VsBrushes.EnvironmentBackgroundGradientMiddle1Key;
        public object EnvironmentBackgroundGradientMiddle2 => VsBrushes.EnvironmentBackgroundGradientMiddle2Key;
        public object EnvironmentBackgroundTexture1 => VsBrushes.EnvironmentBackgroundTexture1Key;
        public object EnvironmentBackgroundTexture2 => VsBrushes.EnvironmentBackgroundTexture2Key;
        /// <summary>
        /// The extension manager star keys come in numbered pairs for highlighted and inactive
        /// stars. The numbers are part of the library names and are kept as they are.
        /// </summary>
        public object ExtensionManagerStarHighlight1 => VsBrushes.ExtensionManagerStarHighlight1Key;
        public object ExtensionManagerStarHighlight2 => VsBrushes.ExtensionManagerStarHighlight2Key;
        public object ExtensionManagerStarInactive1 => VsBrushes.ExtensionManagerStarInactive1Key;
        public object ExtensionManagerStarInactive2 => VsBrushes.ExtensionManagerStarInactive2Key;
        /// <summary>
        /// File tab keys are the most varied group: channel and document borders, hot, inactive,
        /// last-active and selected states, and plain text. The combined gradients FileTabGradient,
        /// FileTabHotGradient, FileTabSelectedGradient, FileTabInactiveGradient and
        /// FileTabLastActiveGradient are all in the appended block.
        /// </summary>
        public object FileTabBorder => VsBrushes.FileTabBorderKey;
        public object FileTabChannelBackground => VsBrushes.FileTabChannelBackgroundKey;
        public object FileTabDocumentBorderBackground => VsBrushes.FileTabDocumentBorderBackgroundKey;
        public object FileTabDocumentBorderHighlight => VsBrushes.FileTabDocumentBorderHighlightKey;
        public object FileTabDocumentBorderShadow => VsBrushes.FileTabDocumentBorderShadowKey;
        public object FileTabGradientDark => VsBrushes.FileTabGradientDarkKey;
        public object FileTabGradientLight => VsBrushes.FileTabGradientLightKey;
        public object FileTabHotBorder => VsBrushes.FileTabHotBorderKey;
        public object FileTabHotGlyph => VsBrushes.FileTabHotGlyphKey;
        /// <summary>
        /// The hot and inactive tab gradients name their stops Top and Bottom rather than Begin and
        /// End, and alphabetical order puts Bottom first. A consumer must not assume the first
        /// listed key is the top stop.
        /// </summary>
        public object FileTabHotGradientBottom => VsBrushes.FileTabHotGradientBottomKey;
        public object FileTabHotGradientTop => VsBrushes.FileTabHotGradientTopKey;
        public object FileTabHotText => VsBrushes.FileTabHotTextKey;
        public object FileTabInactiveDocumentBorderBackground => VsBrushes.FileTabInactiveDocumentBorderBackgroundKey;
        public object FileTabInactiveDocumentBorderEdge => VsBrushes.FileTabInactiveDocumentBorderEdgeKey;
        public object FileTabInactiveGradientBottom => VsBrushes.FileTabInactiveGradientBottomKey;
        public object FileTabInactiveGradientTop => VsBrushes.FileTabInactiveGradientTopKey;
        public object FileTabInactiveText => VsBrushes.FileTabInactiveTextKey;
        /// <summary>
        /// The last-active tab has four gradient stops (Top, Middle1, Middle2, Bottom), plus border
        /// and edge keys for the document frame and its own glyph and text keys.
        /// </summary>
        public object FileTabLastActiveDocumentBorderBackground => VsBrushes.FileTabLastActiveDocumentBorderBackgroundKey;
        public object FileTabLastActiveDocumentBorderEdge => VsBrushes.FileTabLastActiveDocumentBorderEdgeKey;
        public object FileTabLastActiveGlyph => VsBrushes.FileTabLastActiveGlyphKey;
        public object FileTabLastActiveGradientBottom => VsBrushes.FileTabLastActiveGradientBottomKey;
        public object FileTabLastActiveGradientMiddle1 => VsBrushes.FileTabLastActiveGradientMiddle1Key;
        public object FileTabLastActiveGradientMiddle2 => VsBrushes.FileTabLastActiveGradientMiddle2Key;
        public object FileTabLastActiveGradientTop => VsBrushes.FileTabLastActiveGradientTopKey;
        public object FileTabLastActiveText => VsBrushes.FileTabLastActiveTextKey;
        /// <summary>
        /// The selected tab has its own background and border keys beside a four-stop gradient. The
        /// plain background key and the gradient stops are separate entries.
        /// </summary>
        public object FileTabSelectedBackground => VsBrushes.FileTabSelectedBackgroundKey;
        public object FileTabSelectedBorder => VsBrushes.FileTabSelectedBorderKey;
        public object FileTabSelectedGradientBottom => VsBrushes.FileTabSelectedGradientBottomKey;
        public object FileTabSelectedGradientMiddle1 => VsBrushes.FileTabSelectedGradientMiddle1Key;
        public object FileTabSelectedGradientMiddle2 => VsBrushes.FileTabSelectedGradientMiddle2Key;
        public object FileTabSelectedGradientTop => VsBrushes.FileTabSelectedGradientTopKey;
        public object FileTabSelectedText => VsBrushes.FileTabSelectedTextKey;
        public object FileTabText => VsBrushes.FileTabTextKey;
        /// <summary>
        /// Form smart tags split into action tags and object tags, each with border and fill. These
        /// are separate from the SmartTag keys further down.
        /// </summary>
        public object FormSmartTagActionTagBorder => VsBrushes.FormSmartTagActionTagBorderKey;
        public object FormSmartTagActionTagFill => VsBrushes.FormSmartTagActionTagFillKey;
        public object FormSmartTagObjectTagBorder => VsBrushes.FormSmartTagObjectTagBorderKey;
        public object FormSmartTagObjectTagFill => VsBrushes.FormSmartTagObjectTagFillKey;
        /// <summary>
        /// Gray text and the grid keys sit between the form and help groups only because of
        /// alphabetical order, not because they are related.
        /// </summary>
        public object GrayText => VsBrushes.GrayTextKey;
        public object GridHeadingBackground => VsBrushes.GridHeadingBackgroundKey;
        public object GridHeadingText => VsBrushes.GridHeadingTextKey;
        public object GridLine => VsBrushes.GridLineKey;
        /// <summary>
        /// The help keys split into the "how do I" pane and task areas, each with background, link
        /// and text, and a larger search group for the search box, filters, frame, panel rules,
        /// providers and results.
        /// </summary>
        public object HelpHowDoIPaneBackground => VsBrushes.HelpHowDoIPaneBackgroundKey;
        public object HelpHowDoIPaneLink => VsBrushes.HelpHowDoIPaneLinkKey;
        public object HelpHowDoIPaneText => VsBrushes.HelpHowDoIPaneTextKey;
        public object HelpHowDoITaskBackground => VsBrushes.HelpHowDoITaskBackgroundKey;
        public object HelpHowDoITaskLink => VsBrushes.HelpHowDoITaskLinkKey;
        public object HelpHowDoITaskText => VsBrushes.HelpHowDoITaskTextKey;
        public object HelpSearchBackground => VsBrushes.HelpSearchBackgroundKey;
        public object HelpSearchBorder => VsBrushes.HelpSearchBorderKey;
        public object HelpSearchFilterBackground => VsBrushes.HelpSearchFilterBackgroundKey;
        public object HelpSearchFilterBorder => VsBrushes.HelpSearchFilterBorderKey;
        public object HelpSearchFilterText => VsBrushes.HelpSearchFilterTextKey;
        public object HelpSearchFrameBackground => VsBrushes.HelpSearchFrameBackgroundKey;
        public object HelpSearchFrameText => VsBrushes.HelpSearchFrameTextKey;
        public object HelpSearchPanelRules => VsBrushes.HelpSearchPanelRulesKey;
        public object HelpSearchProviderIcon => VsBrushes.HelpSearchProviderIconKey;
        /// <summary>
        /// Search providers have selected and unselected forms, each with background and text.
        /// Search results have selected and unselected link keys but only a selected background and
        /// text.
        /// </summary>
        public object HelpSearchProviderSelectedBackground => VsBrushes.HelpSearchProviderSelectedBackgroundKey;
        public object HelpSearchProviderSelectedText => VsBrushes.HelpSearchProviderSelectedTextKey;
        public object HelpSearchProviderUnselectedBackground => VsBrushes.HelpSearchProviderUnselectedBackgroundKey;
        public object HelpSearchProviderUnselectedText => VsBrushes.HelpSearchProviderUnselectedTextKey;
        public object HelpSearchResultLinkSelected => VsBrushes.HelpSearchResultLinkSelectedKey;
        public object HelpSearchResultLinkUnselected => VsBrushes.HelpSearchResultLinkUnselectedKey;
        public object HelpSearchResultSelectedBackground => VsBrushes.HelpSearchResultSelectedBackgroundKey;
        public object HelpSearchResultSelectedText => VsBrushes.HelpSearchResultSelectedTextKey;
        public object HelpSearchText => VsBrushes.HelpSearchTextKey;
        /// <summary>
        /// Highlight and HighlightText use classic system names. The inactive border and caption
        /// keys that follow use the same naming.
        /// </summary>
        public object Highlight => VsBrushes.HighlightKey;
        public object HighlightText => VsBrushes.HighlightTextKey;
        public object InactiveBorder => VsBrushes.InactiveBorderKey;
        public object InactiveCaption => VsBrushes.InactiveCaptionKey;
        public object InactiveCaptionText => VsBrushes.InactiveCaptionTextKey;
        /// <summary>
        /// Info background and text form a pair. Mdi client border and the two menu keys follow
        /// only because of alphabetical order.
        /// </summary>
        public object InfoBackground => VsBrushes.InfoBackgroundKey;
        public object InfoText => VsBrushes.InfoTextKey;
        public object MdiClientBorder => VsBrushes.MdiClientBorderKey;
        public object Menu => VsBrushes.MenuKey;
        public object MenuText => VsBrushes.MenuTextKey;
        /// <summary>
        /// The new-project keys cover the dialog background, items in inactive and selected states,
        /// and providers in hover and inactive states. Provider hover has four stops, while
        /// provider and item inactive have only Begin and End. The combined forms are in the
        /// appended block.
        /// </summary>
        public object NewProjectBackground => VsBrushes.NewProjectBackgroundKey;
        public object NewProjectItemInactiveBegin => VsBrushes.NewProjectItemInactiveBeginKey;
        public object NewProjectItemInactiveBorder => VsBrushes.NewProjectItemInactiveBorderKey;
        public object NewProjectItemInactiveEnd => VsBrushes.NewProjectItemInactiveEndKey;
        public object NewProjectItemSelected => VsBrushes.NewProjectItemSelectedKey;
        public object NewProjectItemSelectedBorder => VsBrushes.NewProjectItemSelectedBorderKey;
        public object NewProjectProviderHoverBegin => VsBrushes.NewProjectProviderHoverBeginKey;
        public object NewProjectProviderHoverEnd => VsBrushes.NewProjectProviderHoverEndKey;
        public object NewProjectProviderHoverForeground => VsBrushes.NewProjectProviderHoverForegroundKey;
        public object NewProjectProviderHoverMiddle1 => VsBrushes.NewProjectProviderHoverMiddle1Key;
        public object NewProjectProviderHoverMiddle2 => VsBrushes.NewProjectProviderHoverMiddle2Key;
        public object NewProjectProviderInactiveBegin => VsBrushes.NewProjectProviderInactiveBeginKey;
        public object NewProjectProviderInactiveEnd => VsBrushes.NewProjectProviderInactiveEndKey;
        public object NewProjectProviderInactiveForeground => VsBrushes.NewProjectProviderInactiveForegroundKey;
        /// <summary>
        /// Page content expander and page side bar expander keys are separate sets. The side bar
        /// set has header keys for normal, hover and pressed states that the content set does not
        /// have.
        /// </summary>
        public object PageContentExpanderChevron => VsBrushes.PageContentExpanderChevronKey;
        public object PageContentExpanderSeparator => VsBrushes.PageContentExpanderSeparatorKey;
        public object PageSideBarExpanderBody => VsBrushes.PageSideBarExpanderBodyKey;
        public object PageSideBarExpanderChevron => VsBrushes.PageSideBarExpanderChevronKey;
        public object PageSideBarExpanderHeader => VsBrushes.PageSideBarExpanderHeaderKey;
        public object PageSideBarExpanderHeaderHover => VsBrushes.PageSideBarExpanderHeaderHoverKey;
        public object PageSideBarExpanderHeaderPressed => VsBrushes.PageSideBarExpanderHeaderPressedKey;
        public object PageSideBarExpanderSeparator => VsBrushes.PageSideBarExpanderSeparatorKey;
        public object PageSideBarExpanderText => VsBrushes.PageSideBarExpanderTextKey;
        /// <summary>
        /// Panel keys cover borders, gradient ends, the close button in hover, hyperlink states,
        /// separators, text and title bar. PanelGradient, the combined form of the dark and light
        /// ends, is in the appended block.
        /// </summary>
        public object PanelBorder => VsBrushes.PanelBorderKey;
        public object PanelGradientDark => VsBrushes.PanelGradientDarkKey;
        public object PanelGradientLight => VsBrushes.PanelGradientLightKey;
        public object PanelHoverOverCloseBorder => VsBrushes.PanelHoverOverCloseBorderKey;
        public object PanelHoverOverCloseFill => VsBrushes.PanelHoverOverCloseFillKey;
        public object PanelHyperlink => VsBrushes.PanelHyperlinkKey;
        public object PanelHyperlinkHover => VsBrushes.PanelHyperlinkHoverKey;
        public object PanelHyperlinkPressed => VsBrushes.PanelHyperlinkPressedKey;
        public object PanelSeparator => VsBrushes.PanelSeparatorKey;
        public object PanelSubGroupSeparator => VsBrushes.PanelSubGroupSeparatorKey;
        public object PanelText => VsBrushes.PanelTextKey;
        public object PanelTitleBar => VsBrushes.PanelTitleBarKey;
        public object PanelTitleBarText => VsBrushes.PanelTitleBarTextKey;
        public object PanelTitleBarUnselected => VsBrushes.PanelTitleBarUnselectedKey;
        /// <summary>
        /// The project designer keys cover background and tab gradients, inner and outer borders,
        /// contents background, selected-tab borders and highlights, and tab separator gradients at
        /// top and bottom. Four combined gradient keys for this designer are in the appended block.
        /// </summary>
        public object ProjectDesignerBackgroundGradientBegin => VsBrushes.ProjectDesignerBackgroundGradientBeginKey;
        public object ProjectDesignerBackgroundGradientEnd => VsBrushes.ProjectDesignerBackgroundGradientEndKey;
        public object ProjectDesignerBorderInside => VsBrushes.ProjectDesignerBorderInsideKey;
        public object ProjectDesignerBorderOutside => VsBrushes.ProjectDesignerBorderOutsideKey;
        public object ProjectDesignerContentsBackground => VsBrushes.ProjectDesignerContentsBackgroundKey;
        public object ProjectDesignerTabBackgroundGradientBegin => VsBrushes.ProjectDesignerTabBackgroundGradientBeginKey;
        public object ProjectDesignerTabBackgroundGradientEnd => VsBrushes.ProjectDesignerTabBackgroundGradientEndKey;
        public object ProjectDesignerTabSelectedBackground => VsBrushes.ProjectDesignerTabSelectedBackgroundKey;
        public object ProjectDesignerTabSelectedBorder => VsBrushes.ProjectDesignerTabSelectedBorderKey;
        public object ProjectDesignerTabSelectedHighlight1 => VsBrushes.ProjectDesignerTabSelectedHighlight1Key;
        public object ProjectDesignerTabSelectedHighlight2 => VsBrushes.ProjectDesignerTabSelectedHighlight2Key;
        public object ProjectDesignerTabSelectedInsideBorder => VsBrushes.ProjectDesignerTabSelectedInsideBorderKey;
        public object ProjectDesignerTabSepBottomGradientBegin => VsBrushes.ProjectDesignerTabSepBottomGradientBeginKey;
        public object ProjectDesignerTabSepBottomGradientEnd => VsBrushes.ProjectDesignerTabSepBottomGradientEndKey;
        public object ProjectDesignerTabSepTopGradientBegin => VsBrushes.ProjectDesignerTabSepTopGradientBeginKey;
        public object ProjectDesignerTabSepTopGradientEnd => VsBrushes.ProjectDesignerTabSepTopGradientEndKey;
        /// <summary>
        /// Screen tip keys cover background, border and text.
        /// </summary>
        public object ScreenTipBackground => VsBrushes.ScreenTipBackgroundKey;
        public object ScreenTipBorder => VsBrushes.ScreenTipBorderKey;
        public object ScreenTipText => VsBrushes.ScreenTipTextKey;
        /// <summary>
        /// Scroll bar keys split into the track, the arrows and the thumb, each with state variants
        /// such as disabled, mouse over and pressed. ScrollBar and ScrollBarBackground are two
        /// different keys.
        /// </summary>
        public object ScrollBar => VsBrushes.ScrollBarKey;
        public object ScrollBarArrowBackground => VsBrushes.ScrollBarArrowBackgroundKey;
        public object ScrollBarArrowDisabledBackground => VsBrushes.ScrollBarArrowDisabledBackgroundKey;
        public object ScrollBarArrowMouseOverBackground => VsBrushes.ScrollBarArrowMouseOverBackgroundKey;
        public object ScrollBarArrowPressedBackground => VsBrushes.ScrollBarArrowPressedBackgroundKey;
        public object ScrollBarBackground => VsBrushes.ScrollBarBackgroundKey;
        public object ScrollBarDisabledBackground => VsBrushes.ScrollBarDisabledBackgroundKey;
        public object ScrollBarThumbBackground => VsBrushes.ScrollBarThumbBackgroundKey;
        public object ScrollBarThumbBorder => VsBrushes.ScrollBarThumbBorderKey;
        public object ScrollBarThumbGlyph => VsBrushes.ScrollBarThumbGlyphKey;
        public object ScrollBarThumbMouseOverBackground => VsBrushes.ScrollBarThumbMouseOverBackgroundKey;
        public object ScrollBarThumbPressedBackground => VsBrushes.ScrollBarThumbPressedBackgroundKey;
        /// <summary>
        /// The search box has a four-stop mouse-over background and separate pressed background and
        /// border keys. No combined gradient key for it appears in this class.
        /// </summary>
        public object SearchBoxBackground => VsBrushes.SearchBoxBackgroundKey;
        public object SearchBoxBorder => VsBrushes.SearchBoxBorderKey;
        public object SearchBoxMouseOverBackgroundBegin => VsBrushes.SearchBoxMouseOverBackgroundBeginKey;
        public object SearchBoxMouseOverBackgroundEnd => VsBrushes.SearchBoxMouseOverBackgroundEndKey;
        public object SearchBoxMouseOverBackgroundMiddle1 => VsBrushes.SearchBoxMouseOverBackgroundMiddle1Key;
        public object SearchBoxMouseOverBackgroundMiddle2 => VsBrushes.SearchBoxMouseOverBackgroundMiddle2Key;
        public object SearchBoxMouseOverBorder => VsBrushes.SearchBoxMouseOverBorderKey;
        public object SearchBoxPressedBackground => VsBrushes.SearchBoxPressedBackgroundKey;
        public object SearchBoxPressedBorder => VsBrushes.SearchBoxPressedBorderKey;
        /// <summary>
        /// Side bar keys hold background, two gradient ends and text. The combined SideBarGradient
        /// is in the appended block.
        /// </summary>
        public object SideBarBackground => VsBrushes.SideBarBackgroundKey;
        public object SideBarGradientDark => VsBrushes.SideBarGradientDarkKey;
        public object SideBarGradientLight => VsBrushes.SideBarGradientLightKey;
        public object SideBarText => VsBrushes.SideBarTextKey;
        /// <summary>
        /// Smart tag keys cover border, fill and text in normal and hover states, three of each.
        /// </summary>
        public object SmartTagBorder => VsBrushes.SmartTagBorderKey;
        public object SmartTagFill => VsBrushes.SmartTagFillKey;
        public object SmartTagHoverBorder => VsBrushes.SmartTagHoverBorderKey;
        public object SmartTagHoverFill => VsBrushes.SmartTagHoverFillKey;
        public object SmartTagHoverText => VsBrushes.SmartTagHoverTextKey;
        public object SmartTagText => VsBrushes.SmartTagTextKey;
        /// <summary>
        /// The three snapline keys cover the line itself, padding and text baseline.
        /// </summary>
        public object Snaplines => VsBrushes.SnaplinesKey;
        public object SnaplinesPadding => VsBrushes.SnaplinesPaddingKey;
        public object SnaplinesTextBaseline => VsBrushes.SnaplinesTextBaselineKey;
        /// <summary>
        /// Sort background and text and the splash screen border sit here only because of
        /// alphabetical order.
        /// </summary>
        public object SortBackground => VsBrushes.SortBackgroundKey;
        public object SortText => VsBrushes.SortTextKey;
        public object SplashScreenBorder => VsBrushes.SplashScreenBorderKey;
        /// <summary>
        /// Start page keys are the longest block after the command bar and class designer:
        /// background gradient, buttons with pin states, selected and unselected items, separators,
        /// tabs and many text styles. The combined start page backgrounds are the last five brush
        /// properties in the class.
        /// </summary>
        public object StartPageBackgroundGradientBegin => VsBrushes.StartPageBackgroundGradientBeginKey;
        public object StartPageBackgroundGradientEnd => VsBrushes.StartPageBackgroundGradientEndKey;
        public object StartPageButtonBorder => VsBrushes.StartPageButtonBorderKey;
        public object StartPageButtonMouseOverBackgroundBegin => VsBrushes.StartPageButtonMouseOverBackgroundBeginKey;
        public object StartPageButtonMouseOverBackgroundEnd => VsBrushes.StartPageButtonMouseOverBackgroundEndKey;
        public object StartPageButtonMouseOverBackgroundMiddle1 => VsBrushes.StartPageButtonMouseOverBackgroundMiddle1Key;
        public object StartPageButtonMouseOverBackgroundMiddle2 => VsBrushes.StartPageButtonMouseOverBackgroundMiddle2Key;
        public object StartPageButtonPinDown => VsBrushes.StartPageButtonPinDownKey;
        public object StartPageButtonPinHover => VsBrushes.StartPageButtonPinHoverKey;
        public object StartPageButtonPinned => VsBrushes.StartPageButtonPinnedKey;
        public object StartPageButtonText => VsBrushes.StartPageButtonTextKey;
        public object StartPageButtonTextHover => VsBrushes.StartPageButtonTextHoverKey;
        public object StartPageButtonUnpinned => VsBrushes.StartPageButtonUnpinnedKey;
        public object StartPageSelectedItemBackground => VsBrushes.StartPageSelectedItemBackgroundKey;
        public object StartPageSelectedItemStroke => VsBrushes.StartPageSelectedItemStrokeKey;
        public object StartPageSeparator => VsBrushes.StartPageSeparatorKey;
        public object StartPageTabBackgroundBegin => VsBrushes.StartPageTabBackgroundBeginKey;
        public object StartPageTabBackgroundEnd => VsBrushes.StartPageTabBackgroundEndKey;
        public object StartPageTabMouseOverBackgroundBegin => VsBrushes.StartPageTabMouseOverBackgroundBeginKey;
        public object StartPageTabMouseOverBackgroundEnd => VsBrushes.StartPageTabMouseOverBackgroundEndKey;
        public object StartPageTextBody => VsBrushes.StartPageTextBodyKey;
        public object StartPageTextBodySelected => VsBrushes.StartPageTextBodySelectedKey;
        public object StartPageTextBodyUnselected => VsBrushes.StartPageTextBodyUnselectedKey;
        public object StartPageTextControlLinkSelected => VsBrushes.StartPageTextControlLinkSelectedKey;
        public object StartPageTextControlLinkSelectedHover => VsBrushes.StartPageTextControlLinkSelectedHoverKey;
        /// <summary>
        /// StartPageTextDate is a brush key for date text. It carries no date value.
        /// </summary>
        public object StartPageTextDate => VsBrushes.StartPageTextDateKey;
        public object StartPageTextHeading => VsBrushes.StartPageTextHeadingKey;
        public object StartPageTextHeadingMouseOver => VsBrushes.StartPageTextHeadingMouseOverKey;
        public object StartPageTextHeadingSelected => VsBrushes.StartPageTextHeadingSelectedKey;
        public object StartPageTextSubHeading => VsBrushes.StartPageTextSubHeadingKey;
        public object StartPageTextSubHeadingMouseOver => VsBrushes.StartPageTextSubHeadingMouseOverKey;
        public object StartPageTextSubHeadingSelected => VsBrushes.StartPageTextSubHeadingSelectedKey;
        public object StartPageUnselectedItemBackgroundBegin => VsBrushes.StartPageUnselectedItemBackgroundBeginKey;
        public object StartPageUnselectedItemBackgroundEnd => VsBrushes.StartPageUnselectedItemBackgroundEndKey;
        public object StartPageUnselectedItemStroke => VsBrushes.StartPageUnselectedItemStrokeKey;
        /// <summary>
        /// Status bar text and task list grid lines are single, unrelated keys placed by
        /// alphabetical order.
        /// </summary>
        public object StatusBarText => VsBrushes.StatusBarTextKey;
        public object TaskListGridLines => VsBrushes.TaskListGridLinesKey;
        /// <summary>
        /// The five three-D keys use classic names for dark shadow, face, highlight, light shadow
        /// and shadow.
        /// </summary>
        public object ThreeDDarkShadow => VsBrushes.ThreeDDarkShadowKey;
        public object ThreeDFace => VsBrushes.ThreeDFaceKey;
        public object ThreeDHighlight => VsBrushes.ThreeDHighlightKey;
        public object ThreeDLightShadow => VsBrushes.ThreeDLightShadowKey;
        public object ThreeDShadow => VsBrushes.ThreeDShadowKey;
        /// <summary>
        /// The active title bar has four gradient stops, the inactive one only Begin and End. Code
        /// that treats both states alike must handle the missing middle stops. The combined
        /// TitleBarActiveGradient and TitleBarInactiveGradient are in the appended block.
        /// </summary>
        public object TitleBarActive => VsBrushes.TitleBarActiveKey;
        public object TitleBarActiveGradientBegin => VsBrushes.TitleBarActiveGradientBeginKey;
        public object TitleBarActiveGradientEnd => VsBrushes.TitleBarActiveGradientEndKey;
        public object TitleBarActiveGradientMiddle1 => VsBrushes.TitleBarActiveGradientMiddle1Key;
        public object TitleBarActiveGradientMiddle2 => VsBrushes.TitleBarActiveGradientMiddle2Key;
        public object TitleBarActiveText => VsBrushes.TitleBarActiveTextKey;
        public object TitleBarInactive => VsBrushes.TitleBarInactiveKey;
        public object TitleBarInactiveGradientBegin => VsBrushes.TitleBarInactiveGradientBeginKey;
        public object TitleBarInactiveGradientEnd => VsBrushes.TitleBarInactiveGradientEndKey;
        public object TitleBarInactiveText => VsBrushes.TitleBarInactiveTextKey;
        /// <summary>
        /// Toolbox keys cover background, divider, gradient ends, heading colors, icon highlight
        /// and shadow, and a four-stop selected heading. ToolboxGradient, ToolboxHeadingGradient
        /// and ToolboxSelectedHeadingGradient are in the appended block.
        /// </summary>
        public object ToolboxBackground => VsBrushes.ToolboxBackgroundKey;
        public object ToolboxDivider => VsBrushes.ToolboxDividerKey;
        public object ToolboxGradientDark => VsBrushes.ToolboxGradientDarkKey;
        public object ToolboxGradientLight => VsBrushes.ToolboxGradientLightKey;
        public object ToolboxHeadingAccent => VsBrushes.ToolboxHeadingAccentKey;
        public object ToolboxHeadingBegin => VsBrushes.ToolboxHeadingBeginKey;
        public object ToolboxHeadingEnd => VsBrushes.ToolboxHeadingEndKey;
        public object ToolboxIconHighlight => VsBrushes.ToolboxIconHighlightKey;
        public object ToolboxIconShadow => VsBrushes.ToolboxIconShadowKey;
        public object ToolboxSelectedHeadingBegin => VsBrushes.ToolboxSelectedHeadingBeginKey;
        public object ToolboxSelectedHeadingEnd => VsBrushes.ToolboxSelectedHeadingEndKey;
        public object ToolboxSelectedHeadingMiddle1 => VsBrushes.ToolboxSelectedHeadingMiddle1Key;
        public object ToolboxSelectedHeadingMiddle2 => VsBrushes.ToolboxSelectedHeadingMiddle2Key;
        /// <summary>
        /// Tool window keys cover the window body, floating frame, buttons and tabs. Alphabetical
        /// order ignores case here, so ToolWindow entries come after Toolbox ones even though an
        /// ordinal sort would put the capital W first.
        /// </summary>
        public object ToolWindowBackground => VsBrushes.ToolWindowBackgroundKey;
        public object ToolWindowBorder => VsBrushes.ToolWindowBorderKey;
        /// <summary>
        /// Tool window buttons have glyph, fill and border keys in active, inactive, hover and
        /// pressed forms. The pressed state has its own active and inactive glyphs, so a pressed
        /// button in an inactive window reads ToolWindowButtonDownInactiveGlyph.
        /// </summary>
        public object ToolWindowButtonActiveGlyph => VsBrushes.ToolWindowButtonActiveGlyphKey;
        public object ToolWindowButtonDown => VsBrushes.ToolWindowButtonDownKey;
        public object ToolWindowButtonDownActiveGlyph => VsBrushes.ToolWindowButtonDownActiveGlyphKey;
        public object ToolWindowButtonDownBorder => VsBrushes.ToolWindowButtonDownBorderKey;
        public object ToolWindowButtonDownInactiveGlyph => VsBrushes.ToolWindowButtonDownInactiveGlyphKey;
        public object ToolWindowButtonHoverActive => VsBrushes.ToolWindowButtonHoverActiveKey;
        public object ToolWindowButtonHoverActiveBorder => VsBrushes.ToolWindowButtonHoverActiveBorderKey;
        public object ToolWindowButtonHoverActiveGlyph => VsBrushes.ToolWindowButtonHoverActiveGlyphKey;
        public object ToolWindowButtonHoverInactive => VsBrushes.ToolWindowButtonHoverInactiveKey;
        public object ToolWindowButtonHoverInactiveBorder => VsBrushes.ToolWindowButtonHoverInactiveBorderKey;
        public object ToolWindowButtonHoverInactiveGlyph => VsBrushes.ToolWindowButtonHoverInactiveGlyphKey;
        public object ToolWindowButtonInactive => VsBrushes.ToolWindowButtonInactiveKey;
        public object ToolWindowButtonInactiveBorder => VsBrushes.ToolWindowButtonInactiveBorderKey;
        public object ToolWindowButtonInactiveGlyph => VsBrushes.ToolWindowButtonInactiveGlyphKey;
        /// <summary>
        /// Tool window tab keys cover content tab gradient ends, border, tab gradient ends,
        /// mouse-over background, border and text, and selected tab and text. ToolWindowTabGradient
        /// and ToolWindowTabMouseOverBackgroundGradient are in the appended block.
        /// </summary>
        public object ToolWindowContentTabGradientBegin => VsBrushes.ToolWindowContentTabGradientBeginKey;
        public object ToolWindowContentTabGradientEnd => VsBrushes.ToolWindowContentTabGradientEndKey;
        public object ToolWindowFloatingFrame => VsBrushes.ToolWindowFloatingFrameKey;
        public object ToolWindowTabBorder => VsBrushes.ToolWindowTabBorderKey;
        public object ToolWindowTabGradientBegin => VsBrushes.ToolWindowTabGradientBeginKey;
        public object ToolWindowTabGradientEnd => VsBrushes.ToolWindowTabGradientEndKey;
        public object ToolWindowTabMouseOverBackgroundBegin => VsBrushes.ToolWindowTabMouseOverBackgroundBeginKey;
        public object ToolWindowTabMouseOverBackgroundEnd => VsBrushes.ToolWindowTabMouseOverBackgroundEndKey;
        public object ToolWindowTabMouseOverBorder => VsBrushes.ToolWindowTabMouseOverBorderKey;
        public object ToolWindowTabMouseOverText => VsBrushes.ToolWindowTabMouseOverTextKey;
        public object ToolWindowTabSelectedTab => VsBrushes.ToolWindowTabSelectedTabKey;
        public object ToolWindowTabSelectedText => VsBrushes.ToolWindowTabSelectedTextKey;
        public object ToolWindowTabText => VsBrushes.ToolWindowTabTextKey;
        public object ToolWindowText => VsBrushes.ToolWindowTextKey;
        /// <summary>
        /// The visualization surface keys are nine color families, from Brown to StrongBlue, each
        /// in Dark, Light and Medium: twenty-seven entries. Within each family alphabetical order
        /// gives Dark, Light, Medium, which is not lightness order.
        /// </summary>
        public object VizSurfaceBrownDark => VsBrushes.VizSurfaceBrownDarkKey;
        public object VizSurfaceBrownLight => VsBrushes.VizSurfaceBrownLightKey;
        public object VizSurfaceBrownMedium => VsBrushes.VizSurfaceBrownMediumKey;
        public object VizSurfaceDarkGoldDark => VsBrushes.VizSurfaceDarkGoldDarkKey;
        public object VizSurfaceDarkGoldLight => VsBrushes.VizSurfaceDarkGoldLightKey;
        public object VizSurfaceDarkGoldMedium => VsBrushes.VizSurfaceDarkGoldMediumKey;
        public object VizSurfaceGoldDark => VsBrushes.VizSurfaceGoldDarkKey;
        public object VizSurfaceGoldLight => VsBrushes.VizSurfaceGoldLightKey;
        public object VizSurfaceGoldMedium => VsBrushes.VizSurfaceGoldMediumKey;
        public object VizSurfaceGreenDark => VsBrushes.VizSurfaceGreenDarkKey;
        public object VizSurfaceGreenLight => VsBrushes.VizSurfaceGreenLightKey;
        public object VizSurfaceGreenMedium => VsBrushes.VizSurfaceGreenMediumKey;
        public object VizSurfacePlumDark => VsBrushes.VizSurfacePlumDarkKey;
        public object VizSurfacePlumLight => VsBrushes.VizSurfacePlumLightKey;
        public object VizSurfacePlumMedium => VsBrushes.VizSurfacePlumMediumKey;
        public object VizSurfaceRedDark => VsBrushes.VizSurfaceRedDarkKey;
        public object VizSurfaceRedLight => VsBrushes.VizSurfaceRedLightKey;
        public object VizSurfaceRedMedium => VsBrushes.VizSurfaceRedMediumKey;
        public object VizSurfaceSoftBlueDark => VsBrushes.VizSurfaceSoftBlueDarkKey;
        public object VizSurfaceSoftBlueLight => VsBrushes.VizSurfaceSoftBlueLightKey;
        public object VizSurfaceSoftBlueMedium => VsBrushes.VizSurfaceSoftBlueMediumKey;
        public object VizSurfaceSteelBlueDark => VsBrushes.VizSurfaceSteelBlueDarkKey;
        public object VizSurfaceSteelBlueLight => VsBrushes.VizSurfaceSteelBlueLightKey;
        public object VizSurfaceSteelBlueMedium => VsBrushes.VizSurfaceSteelBlueMediumKey;
        public object VizSurfaceStrongBlueDark => VsBrushes.VizSurfaceStrongBlueDarkKey;
        public object VizSurfaceStrongBlueLight => VsBrushes.VizSurfaceStrongBlueLightKey;
        public object VizSurfaceStrongBlueMedium => VsBrushes.VizSurfaceStrongBlueMediumKey;
        /// <summary>
        /// Window, WindowFrame and WindowText use classic names and end the alphabetical run
        /// together with the two wizard keys.
        /// </summary>
        public object Window => VsBrushes.WindowKey;
        public object WindowFrame => VsBrushes.WindowFrameKey;
        public object WindowText => VsBrushes.WindowTextKey;
        /// <summary>
        /// The wizard orientation panel has a background and text key. These are the last entries
        /// in the alphabetical run.
        /// </summary>
        public object WizardOrientationPanelBackground => VsBrushes.WizardOrientationPanelBackgroundKey;
        public object WizardOrientationPanelText => VsBrushes.WizardOrientationPanelTextKey;
        /// <summary>
        /// From here to the end of the brush section, the combined keys are appended in no
        /// alphabetical order. Many of them share a prefix with the stop keys above, such as
        /// EnvironmentBackgroundTexture next to Texture1 and Texture2. A new alphabetized entry
        /// placed above this line keeps the two runs separate.
        /// </summary>
        public object EnvironmentBackgroundTexture => VsBrushes.EnvironmentBackgroundTextureKey;
        public object FileTabGradient => VsBrushes.FileTabGradientKey;
        public object PanelGradient => VsBrushes.PanelGradientKey;
        public object ProjectDesignerBackgroundGradient => VsBrushes.ProjectDesignerBackgroundGradientKey;
        public object ProjectDesignerTabBackgroundGradient => VsBrushes.ProjectDesignerTabBackgroundGradientKey;
        public object ProjectDesignerTabSepBottomGradient => VsBrushes.ProjectDesignerTabSepBottomGradientKey;
        public object ProjectDesignerTabSepTopGradient => VsBrushes.ProjectDesignerTabSepTopGradientKey;
        public object SideBarGradient => VsBrushes.SideBarGradientKey;
        public object ToolboxGradient => VsBrushes.ToolboxGradientKey;
        public object ToolboxHeadingGradient => VsBrushes.ToolboxHeadingGradientKey;
        public object ToolWindowTabGradient => VsBrushes.ToolWindowTabGradientKey;
        public object FileTabHotGradient => VsBrushes.FileTabHotGradientKey;
        public object ToolWindowTabMouseOverBackgroundGradient => VsBrushes.ToolWindowTabMouseOverBackgroundGradientKey;
        /// <summary>
        /// Auto-hide tab backgrounds come in vertical and horizontal combined forms, both in normal
        /// and mouse-over states. None of the four is derived here from the Begin and End keys
        /// above.
        /// </summary>
        public object AutoHideTabBackgroundVerticalGradient => VsBrushes.AutoHideTabBackgroundVerticalGradientKey;
        public object AutoHideTabBackgroundHorizontalGradient => VsBrushes.AutoHideTabBackgroundHorizontalGradientKey;
        public object AutoHideTabMouseOverBackgroundVerticalGradient => VsBrushes.AutoHideTabMouseOverBackgroundVerticalGradientKey;
        public object AutoHideTabMouseOverBackgroundHorizontalGradient => VsBrushes.AutoHideTabMouseOverBackgroundHorizontalGradientKey;
        public object EnvironmentBackgroundGradient => VsBrushes.EnvironmentBackgroundGradientKey;
        public object ComboBoxMouseOverBackgroundGradient => VsBrushes.ComboBoxMouseOverBackgroundGradientKey;
        public object ComboBoxPopupBackgroundGradient => VsBrushes.ComboBoxPopupBackgroundGradientKey;
        public object CommandShelfHighlightGradient => VsBrushes.CommandShelfHighlightGradientKey;
        public object CommandShelfBackgroundGradient => VsBrushes.CommandShelfBackgroundGradientKey;
        public object CommandBarGradient => VsBrushes.CommandBarGradientKey;
        /// <summary>
        /// CommandBarHorizontalGradient has no horizontal stop keys of its own in the alphabetical
        /// run. It forwards to a separate library key like every other entry.
        /// </summary>
        public object CommandBarHorizontalGradient => VsBrushes.CommandBarHorizontalGradientKey;
        public object CommandBarMouseOverBackgroundGradient => VsBrushes.CommandBarMouseOverBackgroundGradientKey;
        public object CommandBarMouseDownBackgroundGradient => VsBrushes.CommandBarMouseDownBackgroundGradientKey;
        /// <summary>
        /// The options button's combined backgrounds come as four keys: mouse over and mouse down,
        /// each horizontal and vertical. The listing mixes their order, so the two mouse-over keys
        /// are not adjacent.
        /// </summary>
        public object CommandBarOptionsMouseOverBackgroundHorizontalGradient => VsBrushes.CommandBarOptionsMouseOverBackgroundHorizontalGradientKey;
        public object CommandBarOptionsMouseDownBackgroundHorizontalGradient => VsBrushes.CommandBarOptionsMouseDownBackgroundHorizontalGradientKey;
        public object CommandBarOptionsMouseOverBackgroundVerticalGradient => VsBrushes.CommandBarOptionsMouseOverBackgroundVerticalGradientKey;
        public object CommandBarOptionsMouseDownBackgroundVerticalGradient => VsBrushes.CommandBarOptionsMouseDownBackgroundVerticalGradientKey;
        public object CommandBarMenuBackgroundGradient => VsBrushes.CommandBarMenuBackgroundGradientKey;
        public object DockTargetButtonBackgroundGradient => VsBrushes.DockTargetButtonBackgroundGradientKey;
        public object DockTargetGlyphBackgroundGradient => VsBrushes.DockTargetGlyphBackgroundGradientKey;
        public object DropDownMouseOverBackgroundGradient => VsBrushes.DropDownMouseOverBackgroundGradientKey;
        public object DropDownPopupBackgroundGradient => VsBrushes.DropDownPopupBackgroundGradientKey;
        public object FileTabSelectedGradient => VsBrushes.FileTabSelectedGradientKey;
        public object FileTabInactiveGradient => VsBrushes.FileTabInactiveGradientKey;
        /// <summary>
        /// The title bar gradients are split: the active one is here and the inactive one follows
        /// six lines later, with file tab and new-project keys between them.
        /// </summary>
        public object TitleBarActiveGradient => VsBrushes.TitleBarActiveGradientKey;
        public object FileTabLastActiveGradient => VsBrushes.FileTabLastActiveGradientKey;
        public object NewProjectProviderHoverGradient => VsBrushes.NewProjectProviderHoverGradientKey;
        public object NewProjectProviderInactiveGradient => VsBrushes.NewProjectProviderInactiveGradientKey;
        public object NewProjectItemInactiveGradient => VsBrushes.NewProjectItemInactiveGradientKey;
        public object ToolboxSelectedHeadingGradient => VsBrushes.ToolboxSelectedHeadingGradientKey;
        public object TitleBarInactiveGradient => VsBrushes.TitleBarInactiveGradientKey;
        /// <summary>
        /// StartPageBackground and the four keys after it are the combined forms of the start page
        /// gradients listed above. StartPageUnselectedItemBackground is the last brush property.
        /// </summary>
        public object StartPageBackground => VsBrushes.StartPageBackgroundKey;
        public object StartPageButtonMouseOverBackground => VsBrushes.StartPageButtonMouseOverBackgroundKey;
        public object StartPageTabBackground => VsBrushes.StartPageTabBackgroundKey;
        public object StartPageTabMouseOverBackground => VsBrushes.StartPageTabMouseOverBackgroundKey;
        public object StartPageUnselectedItemBackground => VsBrushes.StartPageUnselectedItemBackgroundKey;

        /// <summary>
        /// Unlike the brush properties, this returns a fixed string literal instead of a library
        /// key object. A resource lookup keyed by this value matches only an entry registered under
        /// an equal string, because string keys compare by value.
        /// </summary>
        public object EnvironmentFontFamily => "VsFont.EnvironmentFontFamily";

        /// <summary>
        /// Also a fixed string, so the result is the same text on every read. Nothing ties it to a
        /// font size value; it only works as a key.
        /// </summary>
        public object EnvironmentFontSize => "VsFont.EnvironmentFontSize";

        /// <summary>
        /// A third fixed string. Its text starts with the same prefix as the two above, while the
        /// brush section has no prefix of that kind.
        /// </summary>
        public object CaptionFontSize => "VsFont.CaptionFontSize";

        /// <summary>
        /// Returns null on every read. Code passing this value on as a resource key passes null, so
        /// any caller that dereferences the result or uses it as a dictionary key must test for
        /// null first.
        /// </summary>
        public object NoKeyPrimary => null;

        /// <summary>
        /// Also returns null on every read. It cannot be told apart from NoKeyPrimary by its value,
        /// only by which property was read.
        /// </summary>
        public object NoKeySecondary => null;

        #endregion ColorAndFontSupport
    }
}
