/*
 * Checks that a path remembered through the shared preferences instance is still there after a
 * reload, and that an unknown key gives the caller's default. The preferences file is then put
 * back as it was.
 */
using System.IO;
using VisualGDB.Common_GUI;
using Xunit;

// The preferences file lies in the process-wide data folder that other tests move.
[Collection("AppHost")]
public class GuiPreferencesTests
{
    [Fact]
    public void PickedDirectoryIsRememberedAcrossRuns()
    {
        string file = CommonGUIPreferences.FilePath;
        byte[] saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            CommonGUIPreferences.Instance.RememberPath("GuiPreferencesTests:txtPath", "/home/user/project/src", true);

            // Reloading first makes the asserts read the path back as a later run would.
            CommonGUIPreferences.Refresh();

            Assert.Equal("/home/user/project/src", CommonGUIPreferences.Instance.TryGetPath("GuiPreferencesTests:txtPath", null));
            Assert.Equal("/default", CommonGUIPreferences.Instance.TryGetPath("GuiPreferencesTests:other", "/default"));
        }
        finally
        {
            if (saved != null)
                File.WriteAllBytes(file, saved);
            else
                File.Delete(file);
            CommonGUIPreferences.Refresh();
        }
    }
}
