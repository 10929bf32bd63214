/*
 * Builds a wizard page with one radio button for each ProjectMode and a test-framework drop-down
 * that is enabled only while a test mode is checked. The constructor fills the drop-down from
 * AppHost.InstalledTestFrameworks, keeping only frameworks that have Android settings, and
 * swallows any failure, which leaves the drop-down empty. Checking a button refreshes the
 * framework controls and then calls UpdateControls. Mode reads the checked button, TestFramework
 * and TestPlatform derive from it, and GetValidationError rejects a test mode when no framework
 * could be selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.TestEngine;

/// <summary>
/// The first page of the Android new-project wizard: what to make (a ProjectMode) and, for the
/// test kinds, the installed test framework that supports Android.
/// </summary>
internal class ModePage : SourcePageBase
{
    readonly List<KeyValuePair<RadioButton, ProjectMode>> modeButtons = new List<KeyValuePair<RadioButton, ProjectMode>>();
    readonly ComboBox cbTestFramework;
    readonly Label lblTestFramework;

    public ModePage()
    {
        Text = "Project Type";
        Size = new Size(483, 448);
        // y is the top of the next control, and AddMode advances it by 25 per button, so the eight
        // buttons leave y at 9 + 8 * 25 = 209, where the framework row is placed.
        int y = 9;
        AddMode("Create a new Android application", ProjectMode.NewProject, ref y);
        AddMode("Create a new native library for an Android application", ProjectMode.NewLibrary, ref y);
        AddMode("Clone a sample from the Android NDK", ProjectMode.FromSample, ref y);
        AddMode("Import an existing Android project", ProjectMode.JNIOnly, ref y);
        AddMode("Create a project from an Android framework sample", ProjectMode.WindowsPort, ref y);
        AddMode("Create a unit test application", ProjectMode.TestProject, ref y);
        AddMode("Create a native executable", ProjectMode.Executable, ref y);
        AddMode("Create a native unit test executable", ProjectMode.TestExecutable, ref y);
        // Checking a button here fires its handler before the combo box exists, which the null
        // check in UpdateTestFrameworkControls tolerates.
        modeButtons[0].Key.Checked = true;

        lblTestFramework = new Label { Text = "Test framework:", AutoSize = true, Location = new Point(9, y + 12) };
        cbTestFramework = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, y + 9), Width = 300 };
        // The items are TestFrameworkDefinition objects, so Format shows each one's Name in the
        // list.
        cbTestFramework.Format += (sender, e) => e.Value = ((TestFrameworkDefinition)e.ListItem).Name;
        cbTestFramework.SelectedIndexChanged += (sender, e) => UpdateControls();
        Controls.Add(lblTestFramework);
        Controls.Add(cbTestFramework);
        try
        {
            // Frameworks without Android settings are skipped, and an exception here leaves the
            // list empty.
            foreach (KeyValuePair<TestFrameworkDefinition, string> framework in AppHost.InstalledTestFrameworks())
                if (framework.Key.Android != null)
                    cbTestFramework.Items.Add(framework.Key);
        }
        catch
        {
        }
        if (cbTestFramework.Items.Count > 0)
            cbTestFramework.SelectedIndex = 0;
        UpdateTestFrameworkControls();
    }

    void AddMode(string text, ProjectMode mode, ref int y)
    {
        RadioButton button = new RadioButton { Text = text, AutoSize = true, Location = new Point(9, y) };
        button.CheckedChanged += (sender, e) =>
        {
            // CheckedChanged also fires on the button that loses the check, so only the newly
            // checked button runs the updates, once per switch.
            if (!button.Checked)
                return;
            UpdateTestFrameworkControls();
            UpdateControls();
        };
        modeButtons.Add(new KeyValuePair<RadioButton, ProjectMode>(button, mode));
        Controls.Add(button);
        y += 25;
    }

    bool IsTestMode
    {
        get { return Mode == ProjectMode.TestProject || Mode == ProjectMode.TestExecutable; }
    }

    void UpdateTestFrameworkControls()
    {
        // The combo box is null while the constructor is still adding the mode buttons.
        if (cbTestFramework != null)
            cbTestFramework.Enabled = lblTestFramework.Enabled = IsTestMode;
    }

    public ProjectMode Mode
    {
        get
        {
            foreach (KeyValuePair<RadioButton, ProjectMode> button in modeButtons)
                if (button.Key.Checked)
                    return button.Value;
            // This is the fallback when no button is checked.
            return ProjectMode.NewProject;
        }
    }

    /// <summary>
    /// The chosen test framework; null unless a test kind is chosen.
    /// </summary>
    public TestFrameworkDefinition TestFramework
    {
        get { return IsTestMode ? cbTestFramework.SelectedItem as TestFrameworkDefinition : null; }
    }

    /// <summary>
    /// The chosen test framework's Android settings merged over its common ones; null unless a
    /// test kind is chosen.
    /// </summary>
    public TestFrameworkDefinition.TestPlatform TestPlatform
    {
        get
        {
            TestFrameworkDefinition framework = TestFramework;
            return framework == null ? null : TestFrameworkSettings.CreateConfiguration(framework, ToolchainType.AndroidApp);
        }
    }

    public override string GetValidationError()
    {
        // This happens when the list is empty, because the constructor selects the first item
        // whenever there is one.
        if (IsTestMode && TestFramework == null)
            return "No test framework supporting Android is installed";
        return null;
    }
}
