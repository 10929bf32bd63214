using System.IO;
using VisualGDB.Backend;
using Xunit;

public class EmbeddedTemplateTests
{
    /// <summary>
    /// A project made from an exported template gets the files packed beside the .vgdbtemplate
    /// under their relative paths; the template file itself stays behind and a file the new
    /// project already has is not overwritten.
    /// </summary>
    [Fact]
    public void PackedFilesGoIntoTheNewProjectWithoutReplacingItsOwn()
    {
        string root = Path.Combine(Path.GetTempPath(), "embtemplate-" + Path.GetRandomFileName());
        string package = Path.Combine(root, "Template"), project = Path.Combine(root, "NewProject");
        try
        {
            Directory.CreateDirectory(Path.Combine(package, "src"));
            Directory.CreateDirectory(project);
            File.WriteAllText(Path.Combine(package, "Blink.vgdbtemplate"), "<EmbeddedUserProjectTemplate />");
            File.WriteAllText(Path.Combine(package, "src", "main.c"), "int main() {}");
            File.WriteAllText(Path.Combine(package, "Blink.vgdbsettings"), "template settings");
            File.WriteAllText(Path.Combine(project, "Blink.vgdbsettings"), "new settings");

            new EmbeddedUserProjectTemplate { TemplateFile = Path.Combine(package, "Blink.vgdbtemplate") }.ExtractPackageContents(project);

            Assert.Equal("int main() {}", File.ReadAllText(Path.Combine(project, "src", "main.c")));
            Assert.Equal("new settings", File.ReadAllText(Path.Combine(project, "Blink.vgdbsettings")));
            Assert.False(File.Exists(Path.Combine(project, "Blink.vgdbtemplate")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
