using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The crash reporter (part 012), where the C/C++ language service hands its path to the engine:
/// beside the core. WPF does not run here, so its window is looked up as WPF's start does, in the
/// program's resources under the URI that its App names.
/// </summary>
public class EngineCrashReporterTests
{
    [Fact]
    public void TheWindowIsAtTheStartupUriOfItsApp()
    {
        var reporter = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(CppEngineProxy).Assembly.Location), "EngineCrashReporter.exe"));
        string startupUri = XDocument.Load(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "012_EngineCrashReporter", "src", "App.xaml")).Root.Attribute("StartupUri").Value;
        using (var resources = new ResourceReader(reporter.GetManifestResourceStream("EngineCrashReporter.g.resources")))
            Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), resources.Cast<DictionaryEntry>().Select(e => (string)e.Key));
    }

    static string SourceFile([CallerFilePath] string path = null) => path;
}
