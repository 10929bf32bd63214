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





public class MemoryExplorerHost : ToolWindowHostBase
{
public VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController MemoryExplorer = new VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController();
internal MemoryExplorerBackend BackendHelper = new MemoryExplorerBackend();
}





static class CygwinPathFixer
{
public static void RemoveCygwinFromPath(ref ZalmeZa.Commands.ModifiedEnvirionment recordSink)
{
System.Collections.Generic.HashSet<string> badFolders = null;

string origPath = System.Environment.GetEnvironmentVariable("PATH") ?? "";

lock (_cache)
{
foreach (string folder in origPath.Split(';'))
{
bool isBad;
try
{
// Each PATH folder is probed once per process and cached under the lock, since the cache is static
// and shared. A folder whose probe throws (for example, one with invalid path characters) is
// cached as not containing cygwin1.dll.
if (!_cache.ExistsByDirectory.TryGetValue(folder, out isBad))
_cache.ExistsByDirectory[folder] = (isBad = System.IO.File.Exists(System.IO.Path.Combine(folder, "cygwin1.dll")));
}
catch
{
_cache.ExistsByDirectory[folder] = isBad = false;
}

if (isBad)
{
if (badFolders == null)
badFolders = new System.Collections.Generic.HashSet<string>();
badFolders.Add(folder);
}
}
}

// When no folder holds cygwin1.dll, recordSink is left untouched, even if it is null.
if (badFolders == null)
return;

// Except is a set operation, so repeated PATH entries also collapse to one, and the surviving
// folders keep their first-seen order.
string fixedPath = string.Join(";", origPath.Split(';').Except(badFolders).ToArray()); 

// The variable name is matched case-insensitively. An existing PATH record is kept, and only its
// %PATH% placeholder is expanded to the filtered value; a record without the placeholder is left
// as it is.
var pathOverride = recordSink?.Records?.FirstOrDefault((r)=>r.VariableName?.ToUpper() == "PATH");

if (pathOverride != null)
pathOverride.Value = pathOverride.Value.Replace("%PATH%", fixedPath);
else
{
// A new sink is created only when one is needed, so the caller sees a non-null value only if PATH
// was changed.
if (recordSink == null)
recordSink = new ZalmeZa.Commands.ModifiedEnvirionment();
recordSink.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("PATH", fixedPath));
}
}

class CygwinDllCache
{
public System.Collections.Generic.Dictionary<string, bool> ExistsByDirectory = new System.Collections.Generic.Dictionary<string, bool>();
}

static CygwinDllCache _cache = new CygwinDllCache();
}
public class StubHelpers
{
public static void NoOp()
{ }
public static bool IsDisabled()
{ return false; }
}
internal class AboutWindowPresenter 
{
private VisualGDB.WPF.AboutWindow.ModelImpl Model => AWin.Model;

int _Support = -1;
VisualGDB.WPF.AboutWindow AWin = new VisualGDB.WPF.AboutWindow();

static string LicenseNoticeText
{
get
{
char[] chars = new char[44];
chars[14] = 's'; chars[26] = 'd'; chars[17] = ' '; chars[6] = 'a'; chars[3] = 's'; chars[27] = ' ';
chars[43] = '.'; chars[41] = 's'; chars[20] = 't'; chars[34] = 'm'; chars[30] = 'r'; chars[12] = 'e';
chars[38] = 'y'; chars[1] = 'e'; chars[18] = 'N'; chars[5] = 'n'; chars[4] = 'o'; chars[31] = ' ';
chars[13] = 'n'; chars[7] = 'l'; chars[28] = 'f'; chars[8] = ' '; chars[33] = 'o'; chars[9] = 'l';
chars[24] = 'l'; chars[2] = 'r'; chars[10] = 'i'; chars[29] = 'o'; chars[32] = 'c'; chars[15] = 'e';
chars[19] = 'o'; chars[35] = 'p'; chars[40] = 'u'; chars[39] = ' '; chars[22] = 'v'; chars[42] = 'e';
chars[11] = 'c'; chars[25] = 'i'; chars[21] = ' '; chars[37] = 'n'; chars[23] = 'a'; chars[36] = 'a';
chars[16] = '.'; chars[0] = 'P';
return new string(chars);
}
}

public AboutWindowPresenter()
{
AWin.Title = "About VisualGDB";



AppHost.ActionRunner.ActiveSession?.Run();


int mode = 0;
// A missing key, a missing value or a read error all leave mode at 0, so the licence check is
// skipped.
try { mode = AppHost.OpenRegistryKey(true).GetValue("FloatingMode") as int? ?? 0; } catch { }
if (mode > 0 && !LicenseManager.Instance.IsRegistered)
new LicenseChecker().CheckLicense();


if (LicenseManager.Instance.PartnerInfo.PartnerLine != null)
{
Model.PartnerLine = LicenseManager.Instance.PartnerInfo.PartnerLine;
Model.URL2 = LicenseManager.Instance.PartnerInfo.URL;

// The partner logo bytes are decoded into a WPF bitmap inside BeginInit/EndInit, which is required
// before the image can be used.
var img = new System.Windows.Media.Imaging.BitmapImage();
img.BeginInit();
img.StreamSource = new System.IO.MemoryStream(LicenseManager.Instance.PartnerInfo.Logo);
img.EndInit();
Model.PartnerLogo = img;
}

Model.ButtonClicked += OnButtonClicked;

string version = KeyValueSplitter.GetPrefix(Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString, '.', null);
Model.VersionString = "version 6.2";


if (!string.IsNullOrEmpty("Internal Preview"))
Model.VersionString += $" (Internal Preview, build {version})";
else
{
Model.VersionString = Model.VersionString ?? "";
Model.VersionString += $" (build {version})";
}


Model.Line1 = "This copy of VisualGDB has been licensed to:";
Model.Button1 = LicenseExpiry.IsTrialValid;

// Any failure while filling licence details is swallowed, so the window still opens with whatever
// was set so far.
try
{
if (LicenseManager.Instance.IsRegistered)
{
string license = LicenseManager.Instance.Key.Owner;
string info = LicenseManager.Instance.Key.Details;
string name = LicenseManager.Instance.EditionName;
if (name != null)
Model.ProductName = string.Format("{0} {1} Edition", "VisualGDB", name);
else
Model.ProductName = "VisualGDB";

Model.Line2 = license;
if (!string.IsNullOrEmpty(info))
Model.Line2+="\n" + info;

var key = AppHost.OpenRegistryKey(true);


// A non-zero FloatingMode value takes priority over the count-based wording.
if ((key?.GetValue("FloatingMode") as int?).GetValueOrDefault() != 0)
Model.Line3L = "Floating license";
else if (LicenseManager.Instance.Key.LicenseCount == 65535u)
{
Model.Line3L = "Site license";
if (!string.IsNullOrEmpty(info) && !string.IsNullOrEmpty(info.Trim()))
Model.Line2 = info;
}
else
{
Model.Line3L = "Number of licenses: " + LicenseManager.Instance.Key.LicenseCount.ToString();
if (mode > 0)
Model.Line3L += " (floating license)";
}


bool expired = false;
try
{
// Support is stored as seconds since the Unix epoch (UTC) and reduced to a date before comparing
// with the local today. For example, 86400 gives 1970-01-02. Values that are not an int are
// ignored.
object unixTime = key.GetValue("Support");
if (unixTime is int)
{
DateTime dt = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
dt = dt.AddSeconds((int)unixTime).Date;
if (dt > DateTime.Today)
Model.Line3R = "Support period expires on " + dt.ToShortDateString();
else if (dt == DateTime.Today)
Model.Line3R = "Support period expires today";
else
{
Model.Line3R = "Support period expired on " + dt.ToShortDateString();
Model.Red = true;
expired = true;
Model.Extend = true;
}
// _Support stays -1 unless a valid int was read, and only then is it appended to the upgrade URL.
_Support = (int)unixTime;
}
}
catch { }


// With active support, Button3 is hidden. Otherwise, or when the support date has passed, Button2
// is shown.
if (LicenseManager.Instance.HasSupport && !expired)
Model.Button3 = false; 
else
Model.Button2 = true; 

if (LicenseManager.Instance.ShowLicenseNotice)
Model.Info = LicenseNoticeText;
}
else
Model.Line3L = LicenseExpiry.TrialStatusText;
}
catch (Exception) { }
}












private void OnButtonClicked(AboutWindowCategory cat)
{
switch (cat)
{
case AboutWindowCategory.ChangeKey:
VisualGDB.WPF.Licensing.KeyInputWindow.RequestCode();
// The window closes only if the key dialog left a registered or still-valid trial state. Otherwise
// it stays open so another key can be tried.
if (LicenseManager.Instance.IsRegistered || LicenseExpiry.IsTrialValid)
AWin.Close();
break;

case AboutWindowCategory.Extend:
{
uint ed = 0;
// If the edition id cannot be read, the URL carries edition 0.
try { ed = LicenseManager.Instance.EditionId; } catch { }
string url = "http://vendor-portal.example/upgrade.php?edition=" + ed;
if (_Support != -1)
url += "&support=" + _Support;
System.Diagnostics.Process.Start(url);
}
break;

case AboutWindowCategory.UnregisterCommunity:

// Only the activation file and the RegistrationKey and FloatingMode values are removed. Each is
// checked first, so a missing item does not throw.
if (Dialogs2.AskYesNo("Do you want to delete the registration information and revert to trial mode?\nNote: this will not affect the trial expiration date."))
{
string f =  System.IO.Path.Combine(AppHost.DataDirectory, "activation.key");
if (System.IO.File.Exists(f))
System.IO.File.Delete(f);

var local = AppHost.OpenRegistryKey(true);
if (local != null)
{
if (local.GetValue("RegistrationKey") != null)
local.DeleteValue("RegistrationKey");
if (local.GetValue("FloatingMode") != null)
local.DeleteValue("FloatingMode");
}

// The removal takes effect after Visual Studio restarts, as the message tells the user.
Dialogs2.ShowMessage("Registration information deleted. Please restart Visual Studio.");
}
break;
}
}
/// <summary>
/// The presenter builds and fills the window in its constructor, so only the window itself is
/// handed to the host.
/// </summary>
public static void ShowAbout()
{
AppHost.ShowWindow(new AboutWindowPresenter().AWin);
}
}
