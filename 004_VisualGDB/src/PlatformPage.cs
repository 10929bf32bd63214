using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Android;

/// <summary>
/// The last page of the Android new-project wizard: the Android platform to build for (the
/// installed platforms of the configured SDK), the ABI written to application.mk, whether
/// android.mk gets the auto-update comment, the debugger and the extra directories cleaned.
/// </summary>
internal class PlatformPage : SourcePageBase
{
    /// <summary>
    /// The first entry of the ABI list: leave APP_ABI of application.mk as it is.
    /// </summary>
    const string KeepAppAbi = "(do not change)";

    readonly ComboBox cbPlatform;
    readonly ComboBox cbAppAbi;
    readonly CheckBox cbUpdateAndroidMk;
    readonly CheckBox cbUseLLDB;
    readonly TextBox txtDirectoriesToDeleteOnClean;
    public WizardContext Context = null;

    public PlatformPage()
    {
        Text = "Platform";
        Size = new Size(483, 448);
        Controls.Add(new Label { Text = "Android platform:", AutoSize = true, Location = new Point(9, 12) });
        cbPlatform = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 9), Width = 300 };
        cbPlatform.Format += (sender, e) =>
        {
            AndroidPlatformInfo platform = (AndroidPlatformInfo)e.ListItem;
            e.Value = string.Format("{0} (API level {1})", platform.DirectoryName, platform.SDKVersion);
        };
        cbPlatform.SelectedIndexChanged += (sender, e) => UpdateControls();
        Controls.Add(cbPlatform);

        Controls.Add(new Label { Text = "Target ABI:", AutoSize = true, Location = new Point(9, 42) });
        cbAppAbi = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(160, 39), Width = 300 };
        cbAppAbi.Items.AddRange(new object[] { KeepAppAbi, "armeabi-v7a", "arm64-v8a", "x86", "x86_64", "all" });
        cbAppAbi.SelectedIndex = 0;
        Controls.Add(cbAppAbi);

        cbUpdateAndroidMk = new CheckBox { Text = "Update the source file list of android.mk when files are added to the project", AutoSize = true, Location = new Point(9, 72), Checked = true };
        Controls.Add(cbUpdateAndroidMk);
        cbUseLLDB = new CheckBox { Text = "Debug with LLDB instead of GDB", AutoSize = true, Location = new Point(9, 97) };
        Controls.Add(cbUseLLDB);

        Controls.Add(new Label { Text = "Additional directories to delete on clean (separated by ';'):", AutoSize = true, Location = new Point(9, 127) });
        txtDirectoriesToDeleteOnClean = new TextBox { Location = new Point(9, 145), Width = 451 };
        Controls.Add(txtDirectoriesToDeleteOnClean);
    }

    /// <summary>
    /// The platforms are listed again on each entry (the SDK may have changed); the one the
    /// chosen source's manifest targets is selected when it is installed.
    /// </summary>
    public override void OnEnter(EnterMode mode)
    {
        base.OnEnter(mode);
        AndroidPlatformInfo previous = Platform;
        cbPlatform.Items.Clear();
        AndroidPlatformCatalog catalog = new AndroidPlatformCatalog();
        IEnumerable<AndroidPlatformInfo> platforms;
        try
        {
            platforms = catalog.GetInstalledPlatforms(AppHost.ActionRunner.Settings.Android.Tools.SDKPath);
        }
        catch
        {
            platforms = catalog.Platforms;
        }
        foreach (AndroidPlatformInfo platform in platforms)
            cbPlatform.Items.Add(platform);

        string target = Context?.z?.platformTarget;
        foreach (AndroidPlatformInfo platform in cbPlatform.Items)
            if (platform == previous || (previous == null && target != null && StringComparer.InvariantCultureIgnoreCase.Compare(platform.DirectoryName, target) == 0))
                cbPlatform.SelectedItem = platform;
        if (cbPlatform.SelectedIndex < 0 && cbPlatform.Items.Count > 0)
            cbPlatform.SelectedIndex = cbPlatform.Items.Count - 1;

        // CMake projects list their sources in CMakeLists.txt, not in android.mk.
        cbUpdateAndroidMk.Visible = Context == null || !Context.c2;
    }

    public override string GetValidationError()
    {
        if (Platform == null)
            return "No Android platform selected. Please install one with the Android SDK manager";
        return null;
    }

    public AndroidPlatformInfo Platform
    {
        get { return cbPlatform.SelectedItem as AndroidPlatformInfo; }
    }

    /// <summary>
    /// Null keeps APP_ABI of application.mk as it is.
    /// </summary>
    public string AppAbi
    {
        get
        {
            string abi = cbAppAbi.SelectedItem as string;
            return abi == KeepAppAbi ? null : abi;
        }
    }

    public bool UpdateAndroidMk
    {
        get { return cbUpdateAndroidMk.Visible && cbUpdateAndroidMk.Checked; }
    }

    public bool UseLLDB
    {
        get { return cbUseLLDB.Checked; }
    }

    public string DirectoriesToDeleteOnClean
    {
        get { return string.IsNullOrWhiteSpace(txtDirectoriesToDeleteOnClean.Text) ? null : txtDirectoriesToDeleteOnClean.Text; }
    }

    /// <summary>
    /// The template variables of the source page with the chosen platform added: PLATFORM (its
    /// folder name, e.g. "android-21") and SDKVERSION (its API level).
    /// </summary>
    public Dictionary<string, string> ExpandVariables(Dictionary<string, string> variables)
    {
        Dictionary<string, string> result = new Dictionary<string, string>(variables);
        result["PLATFORM"] = Platform.DirectoryName;
        result["SDKVERSION"] = Platform.SDKVersion.ToString();
        return result;
    }
}
