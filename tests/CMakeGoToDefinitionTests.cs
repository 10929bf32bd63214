/*
 * Checks variable go-to-definition on a CMakeProject created without its constructor. The project
 * holds only a code model whose file list names a CMake-owned module and a relative project file
 * inside a temp folder.
 */
using System;
using System.IO;
using VisualGDB.Core.CMakeClient;
using Xunit;

public class CMakeGoToDefinitionTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "cmake-goto-" + Guid.NewGuid().ToString("N"));

    public CMakeGoToDefinitionTests() { Directory.CreateDirectory(Path.Combine(_Dir, "lib")); }
    public void Dispose() { Directory.Delete(_Dir, true); }

    /// <summary>
    /// Go-to-definition of a CMake variable (016's CMakeParser.ParseGoto) lands on the first
    /// top-level set()/option() naming it in the project's own CMake files, skipping CMake's own.
    /// </summary>
    [Fact]
    public void TheFirstTopLevelSetOrOptionNamingTheVariableIsTheDefinition()
    {
        string module = Path.Combine(_Dir, "Module.cmake"), lib = Path.Combine(_Dir, "lib", "CMakeLists.txt");
        File.WriteAllText(module, "set(FOO 0)\n");
        File.WriteAllText(lib, "# set(FOO comment)\nmessage(STATUS set(FOO x))\nset(FOOBAR 1)\noption(FOO \"the option\" ON)\nset(FOO 2)\n");
        // The relative path is taken against _Dir, because the file name that is found equals the
        // full lib path.
        var inputs = new[] { new CMakeFileAPIModel.Files.Input(module) { isCMake = true }, new CMakeFileAPIModel.Files.Input("lib/CMakeLists.txt") };

        // Skips the constructor so that only CurrentCodeModel is set.
        var project = (CMakeProject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(CMakeProject));
        project.CurrentCodeModel = new CodeModelResult(null, new CMakeListsFile(_Dir, inputs), null, default(VisualGDB.Backend.NewToolchainEngine.DetectedToolchainPrefix), null);

        Assert.True(project.TryFindDefinition("FOO", out string fileName, out int line));
        Assert.Equal(lib, fileName);
        Assert.Equal(3, line);
        Assert.False(project.TryFindDefinition("BAR", out fileName, out line));
    }
}
