/*
 * Tests AndroidTemplatePaths.ExpandTemplate copying a template folder into a project folder.
 * $$NAME$$ placeholders in file names and in text are replaced. The constructor's PROJECTNAME
 * ("demo") wins over the one passed to the call ("other"), and an unset name is left as written. A
 * missing template folder throws DirectoryNotFoundException.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class ProjectTemplateTests
{
    [Fact]
    public void TemplateFolderIsCopiedWithVariablesExpanded()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string template = Path.Combine(root, "template");
        string project = Path.Combine(root, "project");
        Directory.CreateDirectory(Path.Combine(template, "jni"));
        File.WriteAllText(Path.Combine(template, "jni", "$$PROJECTNAME$$.c"), "// $$PROJECTNAME$$ at $$LEVEL$$ $$UNSET$$");
        byte[] binary = { 0x24, 0x24, 0, 1, 0x24, 0x24 };
        File.WriteAllBytes(Path.Combine(template, "icon.png"), binary);
        try
        {
            var catalog = new AndroidTemplatePaths(new Dictionary<string, string> { { "PROJECTNAME", "demo" } });
            catalog.ExpandTemplate(project, template, new Dictionary<string, string> { { "LEVEL", "9" }, { "PROJECTNAME", "other" } });

            Assert.Equal("// demo at 9 $$UNSET$$", File.ReadAllText(Path.Combine(project, "jni", "demo.c")));
            // The .png is expected to come out byte-for-byte unchanged, unlike the .c file's text.
            Assert.Equal(binary, File.ReadAllBytes(Path.Combine(project, "icon.png")));
            Assert.Throws<DirectoryNotFoundException>(() => catalog.ExpandTemplate(project, Path.Combine(root, "missing"), null));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
