/*
 * Copies brushes and font values from one theme source into the static CommonThemeKeys slots,
 * picking some sources by the numeric vsVersion. ApplyTheme is the only entry point. It reads
 * members of a definition object, writes each key in a fixed order, and calls ProvideDefaultFonts
 * only after the font keys hold their final values. All targets are static, so the result is
 * process-wide: each call overwrites what an earlier call wrote, and keys this method never
 * assigns keep their prior values. Brushes are stored as given. Font values fall back to the key's
 * current value when the source returns null.
 */
using Dravidor.GUI.Portable;
using CommonThemeKeys = Dravidor.GUI.Portable.CommonThemeKeys;

/// <summary>
/// Holds no fields of its own; every piece of state it changes lives in CommonThemeKeys, so calling
/// ApplyTheme twice with different sources leaves only the second call's values in the keys it
/// assigns.
/// </summary>
public static class ThemeApplier
{
	/// <summary>
	/// Every member is an object getter, so a value of the wrong kind is not rejected here. Some
	/// members, such as BorderBrush, are read several times in one ApplyTheme call. A getter that
	/// returns a new object on each read would give those keys distinct objects rather than one
	/// shared value.
	/// </summary>
	public interface IThemeBrushSource
	{
		object Brush1 { get; }
		object Brush2 { get; }
		object Brush3 { get; }
		/// <summary>
		/// Read only when vsVersion is below 2026, where one read feeds both the ListBoxItem hover
		/// border and hover fill.
		/// </summary>
		object ListHoverBrush { get; }
		object Brush5 { get; }
		object ActiveBorderBrush { get; }
		object Brush7 { get; }
		object Brush8 { get; }
		object Brush9 { get; }
		object Brush10 { get; }
		object Brush11 { get; }
		object Brush12 { get; }
		object Brush13 { get; }
		object Brush14 { get; }
		object Brush15 { get; }
		object Brush16 { get; }
		object Brush17 { get; }
		object Brush18 { get; }
		object Brush19 { get; }
		object Brush20 { get; }
		object Brush21 { get; }
		object Brush22 { get; }
		object Brush23 { get; }
		object BoldBorderBrush { get; }
		/// <summary>
		/// Read only when vsVersion is 2017 or lower, as the BoldPanel fill.
		/// </summary>
		object LegacyBoldFillBrush { get; }
		object Brush26 { get; }
		object Brush27 { get; }
		/// <summary>
		/// Below 2026 this one value fills both the Button background and the Wizard page
		/// background; from 2026 neither key reads it.
		/// </summary>
		object ButtonFillBrush { get; }
		object Brush29 { get; }
		object Brush30 { get; }
		object Brush31 { get; }
		object Brush32 { get; }
		object Brush33 { get; }
		object Brush34 { get; }
		object Brush35 { get; }
		object Brush36 { get; }
		object Brush37 { get; }
		object Brush38 { get; }
		object Brush39 { get; }
		object Brush40 { get; }
		object Brush41 { get; }
		object Brush42 { get; }
		object Brush43 { get; }
		object Brush44 { get; }
		object Brush45 { get; }
		object Brush46 { get; }
		object Brush47 { get; }
		object Brush48 { get; }
		object Brush49 { get; }
		object Brush50 { get; }
		object Brush51 { get; }
		object Brush52 { get; }
		object Brush53 { get; }
		object Brush54 { get; }
		object Brush55 { get; }
		object Brush56 { get; }
		object Brush57 { get; }
		object Brush58 { get; }
		object Brush59 { get; }
		object Brush60 { get; }
		object Brush61 { get; }
		object Brush62 { get; }
		object Brush63 { get; }
		object Brush64 { get; }
		object Brush65 { get; }
		object Brush66 { get; }
		object Brush67 { get; }
		object Brush68 { get; }
		object Brush69 { get; }
		object Brush70 { get; }
		object ControlBorderBrush { get; }
		object Brush72 { get; }
		object Brush73 { get; }
		object Brush74 { get; }
		/// <summary>
		/// Below 2026 this value becomes the text brush for selected and selected-inactive list
		/// items, Control, and HoverButton push and checked states. ModernTextBrush takes all six
		/// of those slots from 2026 on.
		/// </summary>
		object LegacyTextBrush { get; }
		object Brush76 { get; }
		object Brush77 { get; }
		object Brush78 { get; }
		object Brush79 { get; }
		object Brush80 { get; }
		object Brush81 { get; }
		object Brush82 { get; }
		/// <summary>
		/// Always the Button push fill; from 2026 it is also the ListBoxItem hover border, so those
		/// two keys then share one source.
		/// </summary>
		object PressedFillBrush { get; }
		object Brush84 { get; }
		object PopupFillBrush { get; }
		object Brush86 { get; }
		object Brush87 { get; }
		object Brush88 { get; }
		/// <summary>
		/// Read up to five times per call: ActiveControl hover border, Button border below 2026,
		/// ListBoxItem selected and selected-inactive borders, and HoverButton hover border.
		/// </summary>
		object BorderBrush { get; }
		object Brush90 { get; }
		object Brush91 { get; }
		object Brush92 { get; }
		object Brush93 { get; }
		object Brush94 { get; }
		object ToolBarFillBrush { get; }
		object Brush96 { get; }
		object Brush97 { get; }
		/// <summary>
		/// Feeds the Button hover fill and both ListBoxItem selected fills at every version.
		/// </summary>
		object HighlightFillBrush { get; }
		object DefaultButtonBorderBrush { get; }
		object Brush100 { get; }
		object Brush101 { get; }
		object Brush102 { get; }
		object Brush103 { get; }
		object Brush104 { get; }
		object Brush105 { get; }
		object Brush106 { get; }
		object Brush107 { get; }
		object ModernButtonFillBrush { get; }
		object Brush109 { get; }
		object Brush110 { get; }
		object Brush111 { get; }
		object HoverButtonPushFillBrush { get; }
		object Brush113 { get; }
		object PushBorderBrush { get; }
		object Brush115 { get; }
		object Brush116 { get; }
		object HoverButtonFillBrush { get; }
		object ModernHoverFillBrush { get; }
		object Brush119 { get; }
		object Brush120 { get; }
		object Brush121 { get; }
		object Brush122 { get; }
		object Brush123 { get; }
		object Brush124 { get; }
		object Brush125 { get; }
		object Brush126 { get; }
		object Brush127 { get; }
		object Brush128 { get; }
		object Brush129 { get; }
		object Brush130 { get; }
		object Brush131 { get; }
		object Brush132 { get; }
		object Brush133 { get; }
		object CheckedBorderBrush { get; }
		object CheckedFillBrush { get; }
		object Brush136 { get; }
		object ToolBarTextBrush { get; }
		object Brush138 { get; }
		object Brush139 { get; }
		object Brush140 { get; }
		object Brush141 { get; }
		/// <summary>
		/// Used for the ToolBar separator at every version and for the Button border only from
		/// 2026.
		/// </summary>
		object ModernBorderBrush { get; }
		object Brush143 { get; }
		object Brush144 { get; }
		object Brush145 { get; }
		object Brush146 { get; }
		object Brush147 { get; }
		object Brush148 { get; }
		object Brush149 { get; }
		object Brush150 { get; }
		object Brush151 { get; }
		object Brush152 { get; }
		object Brush153 { get; }
		object Brush154 { get; }
		object Brush155 { get; }
		object Brush156 { get; }
		object Brush157 { get; }
		object PopupBackgroundBrush { get; }
		object PopupBorderBrush { get; }
		object Brush160 { get; }
		object Brush161 { get; }
		object Brush162 { get; }
		object PopupTextBrush { get; }
		object ReadOnlyTextBoxFillBrush { get; }
		object Brush165 { get; }
		object Brush166 { get; }
		object Brush167 { get; }
		object Brush168 { get; }
		object Brush169 { get; }
		object Brush170 { get; }
		object Brush171 { get; }
		object Brush172 { get; }
		object Brush173 { get; }
		object Brush174 { get; }
		object Brush175 { get; }
		object Brush176 { get; }
		object Brush177 { get; }
		object Brush178 { get; }
		object Brush179 { get; }
		object Brush180 { get; }
		object Brush181 { get; }
		object Brush182 { get; }
		object Brush183 { get; }
		object Brush184 { get; }
		object Brush185 { get; }
		object Brush186 { get; }
		object Brush187 { get; }
		object Brush188 { get; }
		object Brush189 { get; }
		object Brush190 { get; }
		object Brush191 { get; }
		object Brush192 { get; }
		object Brush193 { get; }
		object Brush194 { get; }
		object Brush195 { get; }
		object Brush196 { get; }
		object Brush197 { get; }
		object Brush198 { get; }
		object Brush199 { get; }
		object Brush200 { get; }
		object Brush201 { get; }
		object Brush202 { get; }
		object Brush203 { get; }
		object Brush204 { get; }
		object Brush205 { get; }
		object Brush206 { get; }
		object Brush207 { get; }
		object Brush208 { get; }
		object Brush209 { get; }
		object Brush210 { get; }
		object Brush211 { get; }
		object Brush212 { get; }
		object Brush213 { get; }
		object Brush214 { get; }
		object Brush215 { get; }
		object Brush216 { get; }
		object Brush217 { get; }
		object Brush218 { get; }
		object Brush219 { get; }
		object Brush220 { get; }
		object Brush221 { get; }
		object Brush222 { get; }
		object Brush223 { get; }
		object Brush224 { get; }
		object Brush225 { get; }
		object Brush226 { get; }
		object Brush227 { get; }
		object Brush228 { get; }
		object Brush229 { get; }
		object Brush230 { get; }
		object Brush231 { get; }
		object Brush232 { get; }
		object Brush233 { get; }
		object Brush234 { get; }
		object Brush235 { get; }
		object Brush236 { get; }
		object Brush237 { get; }
		object Brush238 { get; }
		object Brush239 { get; }
		object Brush240 { get; }
		object Brush241 { get; }
		object Brush242 { get; }
		object Brush243 { get; }
		/// <summary>
		/// Chosen for the BoldPanel fill only when vsVersion is 2018 through 2025.
		/// </summary>
		object BoldFillBrush { get; }
		object Brush245 { get; }
		object Brush246 { get; }
		object Brush247 { get; }
		object Brush248 { get; }
		object Brush249 { get; }
		object Brush250 { get; }
		object Brush251 { get; }
		object Brush252 { get; }
		object Brush253 { get; }
		object Brush254 { get; }
		object Brush255 { get; }
		object Brush256 { get; }
		object Brush257 { get; }
		object Brush258 { get; }
		object Brush259 { get; }
		object Brush260 { get; }
		object Brush261 { get; }
		object Brush262 { get; }
		object Brush263 { get; }
		object Brush264 { get; }
		object Brush265 { get; }
		object Brush266 { get; }
		object Brush267 { get; }
		object Brush268 { get; }
		object Brush269 { get; }
		object Brush270 { get; }
		object Brush271 { get; }
		object Brush272 { get; }
		/// <summary>
		/// Read only below 2026; from 2026 the Grid header fill comes from ControlFillBrush
		/// instead.
		/// </summary>
		object LegacyGridHeaderFillBrush { get; }
		object GridHeaderTextBrush { get; }
		object GridLineBrush { get; }
		object Brush276 { get; }
		object Brush277 { get; }
		object Brush278 { get; }
		object Brush279 { get; }
		object Brush280 { get; }
		object Brush281 { get; }
		object Brush282 { get; }
		object Brush283 { get; }
		object Brush284 { get; }
		object Brush285 { get; }
		object Brush286 { get; }
		object Brush287 { get; }
		object Brush288 { get; }
		object Brush289 { get; }
		object Brush290 { get; }
		object Brush291 { get; }
		object Brush292 { get; }
		object Brush293 { get; }
		object Brush294 { get; }
		object Brush295 { get; }
		object Brush296 { get; }
		object Brush297 { get; }
		object Brush298 { get; }
		object Brush299 { get; }
		/// <summary>
		/// Shared by BoldListBoxItem selected fill and Highlight fill, so both keys receive the
		/// same object.
		/// </summary>
		object SelectionFillBrush { get; }
		/// <summary>
		/// Shared by Button push text, BoldListBoxItem selected text and Highlight text at every
		/// version.
		/// </summary>
		object ActiveTextBrush { get; }
		object Brush302 { get; }
		object Brush303 { get; }
		object Brush304 { get; }
		object Brush305 { get; }
		object Brush306 { get; }
		object Brush307 { get; }
		object Brush308 { get; }
		object Brush309 { get; }
		object Brush310 { get; }
		object Brush311 { get; }
		object Brush312 { get; }
		object Brush313 { get; }
		object Brush314 { get; }
		object Brush315 { get; }
		object Brush316 { get; }
		object Brush317 { get; }
		object Brush318 { get; }
		object Brush319 { get; }
		object Brush320 { get; }
		object Brush321 { get; }
		object Brush322 { get; }
		object Brush323 { get; }
		object Brush324 { get; }
		object Brush325 { get; }
		object Brush326 { get; }
		object Brush327 { get; }
		object Brush328 { get; }
		object Brush329 { get; }
		object Brush330 { get; }
		object Brush331 { get; }
		object Brush332 { get; }
		object Brush333 { get; }
		object Brush334 { get; }
		object Brush335 { get; }
		object Brush336 { get; }
		object Brush337 { get; }
		object Brush338 { get; }
		object Brush339 { get; }
		object Brush340 { get; }
		object Brush341 { get; }
		object HyperlinkHoverBrush { get; }
		object HyperlinkNormalBrush { get; }
		object HyperlinkPushBrush { get; }
		object Brush345 { get; }
		object Brush346 { get; }
		object Brush347 { get; }
		object Brush348 { get; }
		object Brush349 { get; }
		object Brush350 { get; }
		object Brush351 { get; }
		object Brush352 { get; }
		object Brush353 { get; }
		object Brush354 { get; }
		object Brush355 { get; }
		object Brush356 { get; }
		object Brush357 { get; }
		object Brush358 { get; }
		object Brush359 { get; }
		object Brush360 { get; }
		object Brush361 { get; }
		object Brush362 { get; }
		object Brush363 { get; }
		object Brush364 { get; }
		object Brush365 { get; }
		object Brush366 { get; }
		object Brush367 { get; }
		object Brush368 { get; }
		object Brush369 { get; }
		object Brush370 { get; }
		object TooltipFillBrush { get; }
		object DockedTipBorderBrush { get; }
		object TooltipTextBrush { get; }
		object Brush374 { get; }
		object Brush375 { get; }
		object Brush376 { get; }
		object Brush377 { get; }
		object ScrollBarFillBrush { get; }
		object Brush379 { get; }
		object ScrollBarBorderBrush { get; }
		object ScrollBarThumbBrush { get; }
		object GridHeaderLineBrush { get; }
		object Brush383 { get; }
		object ScrollBarHoverThumbBrush { get; }
		object ScrollBarPressedThumbBrush { get; }
		object Brush386 { get; }
		object Brush387 { get; }
		object Brush388 { get; }
		object Brush389 { get; }
		object Brush390 { get; }
		object Brush391 { get; }
		object Brush392 { get; }
		object Brush393 { get; }
		object Brush394 { get; }
		object Brush395 { get; }
		object Brush396 { get; }
		object Brush397 { get; }
		object Brush398 { get; }
		object Brush399 { get; }
		object Brush400 { get; }
		object Brush401 { get; }
		object Brush402 { get; }
		object Brush403 { get; }
		object Brush404 { get; }
		object Brush405 { get; }
		object Brush406 { get; }
		object Brush407 { get; }
		object Brush408 { get; }
		object Brush409 { get; }
		object Brush410 { get; }
		object Brush411 { get; }
		object Brush412 { get; }
		object Brush413 { get; }
		object Brush414 { get; }
		object Brush415 { get; }
		object Brush416 { get; }
		object Brush417 { get; }
		object Brush418 { get; }
		object Brush419 { get; }
		object Brush420 { get; }
		object Brush421 { get; }
		object Brush422 { get; }
		object Brush423 { get; }
		object Brush424 { get; }
		object Brush425 { get; }
		object Brush426 { get; }
		object Brush427 { get; }
		object Brush428 { get; }
		object Brush429 { get; }
		object Brush430 { get; }
		object Brush431 { get; }
		object Brush432 { get; }
		object Brush433 { get; }
		object Brush434 { get; }
		object Brush435 { get; }
		object Brush436 { get; }
		object Brush437 { get; }
		object Brush438 { get; }
		object Brush439 { get; }
		object Brush440 { get; }
		object Brush441 { get; }
		object AnnotationTextBrush { get; }
		object Brush443 { get; }
		object Brush444 { get; }
		object Brush445 { get; }
		object Brush446 { get; }
		object Brush447 { get; }
		object Brush448 { get; }
		object Brush449 { get; }
		object Brush450 { get; }
		object Brush451 { get; }
		object Brush452 { get; }
		object Brush453 { get; }
		object Brush454 { get; }
		object Brush455 { get; }
		object Brush456 { get; }
		object Brush457 { get; }
		object Brush458 { get; }
		object Brush459 { get; }
		object Brush460 { get; }
		object Brush461 { get; }
		object Brush462 { get; }
		object Brush463 { get; }
		object Brush464 { get; }
		object Brush465 { get; }
		object Brush466 { get; }
		object Brush467 { get; }
		object Brush468 { get; }
		object Brush469 { get; }
		object Brush470 { get; }
		object Brush471 { get; }
		object Brush472 { get; }
		object Brush473 { get; }
		object Brush474 { get; }
		object Brush475 { get; }
		object Brush476 { get; }
		object Brush477 { get; }
		object Brush478 { get; }
		object Brush479 { get; }
		object Brush480 { get; }
		object Brush481 { get; }
		object Brush482 { get; }
		object Brush483 { get; }
		object Brush484 { get; }
		object Brush485 { get; }
		object Brush486 { get; }
		/// <summary>
		/// Read only from 2026 on, where it fills both the BoldPanel and the Wizard page.
		/// </summary>
		object ModernFillBrush { get; }
		object Brush488 { get; }
		object Brush489 { get; }
		object Brush490 { get; }
		object Brush491 { get; }
		object Brush492 { get; }
		object Brush493 { get; }
		object Brush494 { get; }
		object Brush495 { get; }
		object Brush496 { get; }
		object Brush497 { get; }
		object Brush498 { get; }
		object Brush499 { get; }
		object Brush500 { get; }
		object Brush501 { get; }
		object Brush502 { get; }
		object Brush503 { get; }
		object Brush504 { get; }
		object Brush505 { get; }
		object Brush506 { get; }
		object Brush507 { get; }
		object Brush508 { get; }
		object Brush509 { get; }
		object Brush510 { get; }
		object Brush511 { get; }
		object Brush512 { get; }
		object Brush513 { get; }
		object Brush514 { get; }
		object Brush515 { get; }
		object Brush516 { get; }
		object Brush517 { get; }
		object Brush518 { get; }
		object Brush519 { get; }
		object Brush520 { get; }
		object Brush521 { get; }
		object Brush522 { get; }
		object Brush523 { get; }
		object Brush524 { get; }
		object Brush525 { get; }
		object Brush526 { get; }
		object Brush527 { get; }
		object Brush528 { get; }
		object Brush529 { get; }
		object Brush530 { get; }
		object Brush531 { get; }
		object Brush532 { get; }
		object Brush533 { get; }
		object Brush534 { get; }
		object Brush535 { get; }
		object Brush536 { get; }
		object Brush537 { get; }
		object Brush538 { get; }
		object Brush539 { get; }
		object Brush540 { get; }
		object Brush541 { get; }
		object Brush542 { get; }
		object Brush543 { get; }
		object Brush544 { get; }
		object Brush545 { get; }
		object Brush546 { get; }
		/// <summary>
		/// Fills Control at every version, both DockedSettingsView backgrounds at every version,
		/// and the Grid header from 2026.
		/// </summary>
		object ControlFillBrush { get; }
		object ModernTextBrush { get; }
		object Brush549 { get; }
		object Brush550 { get; }
		/// <summary>
		/// Font members may return null to leave the matching key at its current value;
		/// CodeFontFamily and CodeFontSize also feed the terminal font keys.
		/// </summary>
		object ControlFontFamily { get; }
		object ControlFontSize { get; }
		object HeaderFontSize { get; }
		object CodeFontFamily { get; }
		object CodeFontSize { get; }
	}

	/// <summary>
	/// Assigns keys one by one with no exception handling. A null definition throws on the first
	/// member read, before any key changes. A getter or setter that throws midway leaves earlier
	/// keys updated and later ones at their old values.
	/// </summary>
	public static void ApplyTheme(IThemeBrushSource definition, int vsVersion)
	{
		// Brush assignments copy the source value as is, so a null brush from the definition
		// becomes a null key; only the font keys at the end have a fallback.
		CommonThemeKeys.ActiveControl.HoverBorderBrushKey = definition.BorderBrush;
		CommonThemeKeys.BoldPanel.BorderBrushKey = definition.BoldBorderBrush;
		// Three tiers for the BoldPanel fill. A value of 2017 or lower takes LegacyBoldFillBrush,
		// 2018 to 2025 takes BoldFillBrush, and 2026 or higher takes ModernFillBrush. For example,
		// 2022 fails the first test and passes the second, giving BoldFillBrush. Any int is
		// accepted, so 0 lands in the first tier and 9999 in the last.
		if (vsVersion <= 2017)
			CommonThemeKeys.BoldPanel.FillBrushKey = definition.LegacyBoldFillBrush;
		else if (vsVersion < 2026)
			CommonThemeKeys.BoldPanel.FillBrushKey = definition.BoldFillBrush;
		else
			CommonThemeKeys.BoldPanel.FillBrushKey = definition.ModernFillBrush;
		// Every other version test in this method uses the single 2026 boundary, so the BoldPanel
		// fill is the only key that treats 2017 and earlier differently from 2018 to 2025.
		if (vsVersion < 2026)
			CommonThemeKeys.Button.BorderBrushKey = definition.BorderBrush;
		else
			CommonThemeKeys.Button.BorderBrushKey = definition.ModernBorderBrush;
		// Default-button border, hover fill, push fill and push text have no version test and take
		// the same source for every vsVersion.
		CommonThemeKeys.Button.DefaultButtonBorderBrushKey = definition.DefaultButtonBorderBrush;
		if (vsVersion < 2026)
			CommonThemeKeys.Button.FillBrushKey = definition.ButtonFillBrush;
		else
			CommonThemeKeys.Button.FillBrushKey = definition.ModernButtonFillBrush;
		CommonThemeKeys.Button.HoverFillBrushKey = definition.HighlightFillBrush;
		CommonThemeKeys.Button.PushFillBrushKey = definition.PressedFillBrush;
		CommonThemeKeys.Button.PushTextBrushKey = definition.ActiveTextBrush;
		// CodeAnnotation text and the ComboBox popup fill come from dedicated members, not shared
		// with other keys here.
		CommonThemeKeys.CodeAnnotation.TextBrushKey = definition.AnnotationTextBrush;
		CommonThemeKeys.ComboBoxPopup.FillBrushKey = definition.PopupFillBrush;
		if (vsVersion < 2026)
		{
			// The chained assignment reads ListHoverBrush once and stores that one object in both
			// hover keys, so below 2026 the border and fill are identical.
			CommonThemeKeys.ListBoxItem.HoverBorderBrushKey = CommonThemeKeys.ListBoxItem.HoverFillBrushKey = definition.ListHoverBrush;
		} else {
			// From 2026 the hover border and hover fill come from different sources, and the
			// border reuses the Button push fill's source.
			CommonThemeKeys.ListBoxItem.HoverBorderBrushKey = definition.PressedFillBrush;
			CommonThemeKeys.ListBoxItem.HoverFillBrushKey = definition.ModernHoverFillBrush;
		}
		// Selected and SelectedInactive keys receive the same three sources at every version:
		// BorderBrush for the border, HighlightFillBrush for the fill, and the version-chosen text
		// brush.
		CommonThemeKeys.ListBoxItem.SelectedBorderBrushKey = definition.BorderBrush;
		CommonThemeKeys.ListBoxItem.SelectedFillBrushKey = definition.HighlightFillBrush;
		if (vsVersion < 2026)
			CommonThemeKeys.ListBoxItem.SelectedTextBrushKey = definition.LegacyTextBrush;
		else
			CommonThemeKeys.ListBoxItem.SelectedTextBrushKey = definition.ModernTextBrush;
		CommonThemeKeys.ListBoxItem.SelectedInactiveBorderBrushKey = definition.BorderBrush;
		CommonThemeKeys.ListBoxItem.SelectedInactiveFillBrushKey = definition.HighlightFillBrush;
		if (vsVersion < 2026)
			CommonThemeKeys.ListBoxItem.SelectedInactiveTextBrushKey = definition.LegacyTextBrush;
		else
			CommonThemeKeys.ListBoxItem.SelectedInactiveTextBrushKey = definition.ModernTextBrush;
		// BoldListBoxItem selection uses SelectionFillBrush and ActiveTextBrush rather than the
		// HighlightFillBrush used for ordinary ListBoxItem selection.
		CommonThemeKeys.BoldListBoxItem.SelectedFillBrushKey = definition.SelectionFillBrush;
		CommonThemeKeys.BoldListBoxItem.SelectedTextBrushKey = definition.ActiveTextBrush;
		// Control active border, border and fill take their sources unconditionally; only the
		// Control text brush depends on vsVersion.
		CommonThemeKeys.Control.ActiveBorderBrushKey = definition.ActiveBorderBrush;
		CommonThemeKeys.Control.BorderBrushKey = definition.ControlBorderBrush;
		CommonThemeKeys.Control.FillBrushKey = definition.ControlFillBrush;
		if (vsVersion < 2026)
			CommonThemeKeys.Control.TextBrushKey = definition.LegacyTextBrush;
		else
			CommonThemeKeys.Control.TextBrushKey = definition.ModernTextBrush;
		// Below 2026 the Grid header has its own fill source. From 2026 it takes ControlFillBrush,
		// so the header and Control fill then share one object.
		if (vsVersion < 2026)
			CommonThemeKeys.Grid.HeaderFillBrushKey = definition.LegacyGridHeaderFillBrush;
		else
			CommonThemeKeys.Grid.HeaderFillBrushKey = definition.ControlFillBrush;
		// Grid header text, header line and body line come from dedicated members at every
		// version.
		CommonThemeKeys.Grid.HeaderTextBrushKey = definition.GridHeaderTextBrush;
		CommonThemeKeys.Grid.HeaderLineBrushKey = definition.GridHeaderLineBrush;
		CommonThemeKeys.Grid.LineBrushKey = definition.GridLineBrush;
		// Highlight keys take the same two sources as BoldListBoxItem selection.
		CommonThemeKeys.Highlight.FillBrushKey = definition.SelectionFillBrush;
		CommonThemeKeys.Highlight.TextBrushKey = definition.ActiveTextBrush;
		// HoverButton hover border shares BorderBrush with several other keys, while its hover
		// fill, push border and push fill each have their own member.
		CommonThemeKeys.HoverButton.HoverBorderBrushKey = definition.BorderBrush;
		CommonThemeKeys.HoverButton.HoverFillBrushKey = definition.HoverButtonFillBrush;
		CommonThemeKeys.HoverButton.PushBorderBrushKey = definition.PushBorderBrush;
		CommonThemeKeys.HoverButton.PushFillBrushKey = definition.HoverButtonPushFillBrush;
		// Same 2026 split between LegacyTextBrush and ModernTextBrush as the other text keys
		// above.
		if (vsVersion < 2026)
			CommonThemeKeys.HoverButton.PushTextBrushKey = definition.LegacyTextBrush;
		else
			CommonThemeKeys.HoverButton.PushTextBrushKey = definition.ModernTextBrush;
		// Checked border and fill have dedicated members; only the checked text follows the
		// version split.
		CommonThemeKeys.HoverButton.CheckedBorderBrushKey = definition.CheckedBorderBrush;
		CommonThemeKeys.HoverButton.CheckedFillBrushKey = definition.CheckedFillBrush;
		if (vsVersion < 2026)
			CommonThemeKeys.HoverButton.CheckedTextBrushKey = definition.LegacyTextBrush;
		else
			CommonThemeKeys.HoverButton.CheckedTextBrushKey = definition.ModernTextBrush;
		// Hyperlink normal, hover and push brushes map one-to-one with no version test.
		CommonThemeKeys.Hyperlink.HoverBrushKey = definition.HyperlinkHoverBrush;
		CommonThemeKeys.Hyperlink.NormalBrushKey = definition.HyperlinkNormalBrush;
		CommonThemeKeys.Hyperlink.PushBrushKey = definition.HyperlinkPushBrush;
		// Popup fill reads PopupBackgroundBrush, a different member from the PopupFillBrush used
		// for the ComboBox popup.
		CommonThemeKeys.Popup.BorderBrushKey = definition.PopupBorderBrush;
		CommonThemeKeys.Popup.FillBrushKey = definition.PopupBackgroundBrush;
		CommonThemeKeys.Popup.TextBrushKey = definition.PopupTextBrush;
		// All five ScrollBar keys map one-to-one to their own members with no version test.
		CommonThemeKeys.ScrollBar.FillBrushKey = definition.ScrollBarFillBrush;
		CommonThemeKeys.ScrollBar.BorderBrushKey = definition.ScrollBarBorderBrush;
		CommonThemeKeys.ScrollBar.ThumbBrushKey = definition.ScrollBarThumbBrush;
		CommonThemeKeys.ScrollBar.HoverThumbBrushKey = definition.ScrollBarHoverThumbBrush;
		CommonThemeKeys.ScrollBar.PressedThumbBrushKey = definition.ScrollBarPressedThumbBrush;
		// ReadOnlyTextBoxFillBrush is the only TextBox key assigned here.
		CommonThemeKeys.TextBox.ReadOnlyFillBrushKey = definition.ReadOnlyTextBoxFillBrush;
		// ToolBar fill and text have their own members. The separator reuses ModernBorderBrush
		// even below 2026, unlike the Button border, which switches on the version.
		CommonThemeKeys.ToolBar.FillBrushKey = definition.ToolBarFillBrush;
		CommonThemeKeys.ToolBar.TextBrushKey = definition.ToolBarTextBrush;
		CommonThemeKeys.ToolBar.SeparatorBrushKey = definition.ModernBorderBrush;
		// Each chained line reads one member once and writes it to both the DockedTip and Tooltip
		// keys, so the two always end up with the same border, fill and text objects.
		CommonThemeKeys.DockedTip.BorderBrushKey = CommonThemeKeys.Tooltip.BorderBrushKey = definition.DockedTipBorderBrush;
		CommonThemeKeys.DockedTip.FillBrushKey = CommonThemeKeys.Tooltip.FillBrushKey = definition.TooltipFillBrush;
		CommonThemeKeys.DockedTip.TextBrushKey = CommonThemeKeys.Tooltip.TextBrushKey = definition.TooltipTextBrush;
		// Below 2026 the Wizard page shares the Button fill source. From 2026 it shares
		// ModernFillBrush with the BoldPanel fill.
		if (vsVersion < 2026)
			CommonThemeKeys.Wizard.PageFillBrushKey = definition.ButtonFillBrush;
		else
			CommonThemeKeys.Wizard.PageFillBrushKey = definition.ModernFillBrush;
		// Both DockedSettingsView backgrounds take ControlFillBrush, so they match the Control
		// fill at every version.
		CommonThemeKeys.DockedSettingsView.ListBackgroundBrushKey = definition.ControlFillBrush;
		CommonThemeKeys.DockedSettingsView.PageBackgroundBrushKey = definition.ControlFillBrush;
		// The ?? operator keeps the key's existing value when the source returns null. For
		// example, if ControlFontSize returns null, the key is reassigned its own current value.
		// If that value was also null, the key stays null.
		CommonThemeKeys.Fonts.ControlFontFamilyKey = definition.ControlFontFamily ?? CommonThemeKeys.Fonts.ControlFontFamilyKey;
		CommonThemeKeys.Fonts.ControlFontSizeKey = definition.ControlFontSize ?? CommonThemeKeys.Fonts.ControlFontSizeKey;
		CommonThemeKeys.Fonts.HeaderFontSizeKey = definition.HeaderFontSize ?? CommonThemeKeys.Fonts.HeaderFontSizeKey;
		CommonThemeKeys.Fonts.CodeFontFamilyKey = definition.CodeFontFamily ?? CommonThemeKeys.Fonts.CodeFontFamilyKey;
		CommonThemeKeys.Fonts.CodeFontSizeKey = definition.CodeFontSize ?? CommonThemeKeys.Fonts.CodeFontSizeKey;
		// Terminal keys reuse the code font members, but each falls back to its own previous
		// terminal value, not to the code key. A null CodeFontFamily therefore leaves the terminal
		// family unchanged even when the code family key holds something else.
		CommonThemeKeys.Fonts.TerminalFontFamilyKey = definition.CodeFontFamily ?? CommonThemeKeys.Fonts.TerminalFontFamilyKey;
		CommonThemeKeys.Fonts.TerminalFontSizeKey = definition.CodeFontSize ?? CommonThemeKeys.Fonts.TerminalFontSizeKey;
		// Called last, after every font key has been written, so it runs on the values this method
		// just set, or on the kept values where the source returned null.
		CommonThemeKeys.Fonts.ProvideDefaultFonts();
	}
}
