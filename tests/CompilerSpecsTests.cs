/*
 * Runs the real gcc and make on the local machine and checks what the code parses from them
 * against the tools' own output. GccSpecsReader reads built-in macros and include directories.
 * ToolVersionProbe reads a compiler's version and target and make's version. A tool whose output
 * holds no version makes the probe throw, or return null when the last argument is false. Run is a
 * small helper that starts a tool and returns its trimmed standard output.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

public class CompilerSpecsTests
{
    static string Run(string tool, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, UseShellExecute = false }))
        {
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child while the parent waits for it to exit.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void GccSpecsHoldTheBuiltinMacrosAndIncludeDirectories()
    {
        using (var runner = CommandRunner2.CreateLocal())
        {
            // gcc's input comes from /dev/null through `sh -c`, so the preprocessor sees an empty
            // file. The lines it prints are what the reader parses for language "c".
            var specs = GccSpecsReader.ReadRawGccSpecs(new CommandInvoker(args => runner.RunCommand("sh", "-c \"gcc " + args + " < /dev/null\"").OutputLines?.ToArray()), "c");

            // `__GNUC__` is the major version, e.g. "12.2.0" splits to "12". Taking part 0 also
            // works when `-dumpversion` prints only "12".
            Assert.Contains(specs.PreprocessorMacros, m => m.Key == "__GNUC__" && m.Value == Run("gcc", "-dumpversion").Split('.')[0]);
            Assert.DoesNotContain(specs.PreprocessorMacros, m => m.Key == "__cplusplus");
            Assert.Contains("/usr/include", specs.RawIncludeDirs);
            // A macro entry printed after `-D` gives `NAME=VALUE`, here `__STDC__=1`.
            Assert.Equal("-D__STDC__=1", "-D" + specs.PreprocessorMacros.First(m => m.Key == "__STDC__"));
        }
    }

    [Fact]
    public void ToolchainTestReadsTheVersionAndTargetOfGcc()
    {
        using (var runner = CommandRunner2.CreateLocal())
        {
            var gcc = ToolVersionProbe.GetCompilerVersion(runner, "gcc", null, null);
            Assert.Equal(Run("gcc", "-dumpfullversion"), gcc.Version);
            Assert.Equal(Run("gcc", "-dumpmachine"), gcc.Target);

            var make = ToolVersionProbe.GetMakeVersion(runner, "make", null, null);
            Assert.StartsWith("GNU Make " + make.Version + "\n", Run("make", "-v"), System.StringComparison.Ordinal);
        }
    }

    [Fact]
    public void AToolWithoutAVersionFailsTheToolchainTest()
    {
        using (var runner = CommandRunner2.CreateLocal())
        {
            // `true` prints nothing and exits with 0. The version regex finds no match, so the
            // exception holds exit code 0 and one entry titled "(version regex)".
            var ex = Assert.Throws<BuildCommandException>(() => ToolVersionProbe.GetCompilerVersion(runner, "true", null, null));
            Assert.Equal(0, ex.ExitCode);
            Assert.Equal("(version regex)", ex.Entries.Single().Title);
            Assert.Null(ToolVersionProbe.GetCompilerVersion(runner, "true", null, null, false));
        }
    }
}
