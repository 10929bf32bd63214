using System;
using System.Linq;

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
AppHost.ShowDialog(new AboutWindowPresenter().AWin);
}
}
