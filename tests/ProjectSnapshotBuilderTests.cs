/*
 * Tests how ProjectSnapshotBuilder.CreateProjectSnapshot turns per-file code model entries into a
 * snapshot. The argument callback runs once per distinct argument list, and the result of that
 * call is reused for later files with the same list. Each file still gets its own include
 * directories and defines, appended after the translated arguments. The second class also writes a
 * clang tuning file under a temporary XDG_DATA_HOME and checks that a --target flag chosen by the
 * defines is added to a file whose arguments repeat an earlier one. It changes a process-wide
 * variable, so it runs in the shared "Environment" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppEngine;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using Xunit;

public class ProjectSnapshotBuilderTests
{
    /// <summary>
    /// Shared by both classes: one build step carrying the given compiler arguments, a single "-I"
    /// include of C:/app/inc and one macro parsed from A=B form. So files built with different
    /// defines can still have equal CompilerArgs.
    /// </summary>
    internal static CodeModelEntry Entry(string define, params string[] args)
    {
        var entry = new CodeModelEntry(null);
        var step = new CodeModelEntry.BuildStep();
        step.CompilerArgs.AddRange(args);
        step.IncludeBaseObjects.Add(new CodeModelEntry.IncludeDirectory { BaseObject = "-I", BaseObjectFullPath = "C:/app/inc" });
        step.PreprocessorMacros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(define, false));
        entry.ExtendedInfo.Add(step);
        return entry;
    }

    [Fact]
    public void FilesWithTheSameArgumentsShareOneOverride()
    {
        var calls = new List<string>();
        var files = new[]
        {
            new KeyValuePair<string, CodeModelEntry>("C:/app/main.c", Entry("MAIN=1", "-O2", "-g")),
            new KeyValuePair<string, CodeModelEntry>("C:/app/util.c", Entry("UTIL", "-O2", "-g")),
            new KeyValuePair<string, CodeModelEntry>("C:/app/boot.c", Entry("BOOT", "-Os")),
        };

        // The callback records each argument list it receives and upper-cases it. Upper-case text
        // in a result therefore came through the callback, and unchanged text was added
        // afterwards.
        var snapshot = ProjectSnapshotBuilder.CreateProjectSnapshot(files, args => { calls.Add(string.Join(" ", args)); return args.Select(a => a.ToUpper()).ToArray(); });

        // Three files but two distinct lists: main.c and util.c both pass "-O2 -g", so the
        // callback runs twice, in order of first appearance.
        Assert.Equal(new[] { "-O2 -g", "-Os" }, calls.ToArray());
        // The forward slashes of the input keys come out as backslashes, and input order is kept.
        Assert.Equal(new[] { @"C:\app\main.c", @"C:\app\util.c", @"C:\app\boot.c" }, snapshot.AllFiles.Select(f => f.FullPath).ToArray());
        // util.c reuses main.c's translated "-O2 -G" but gets its own define. "-I", "C:/app/inc"
        // and "-DUTIL" stay lower case, so they were appended after translation rather than passed
        // through the callback.
        Assert.Equal(new[] { "-O2", "-G", "-I", "C:/app/inc", "-DUTIL" }, snapshot.AllFiles[1].ArgsOverride);
        Assert.Equal(new[] { "-OS", "-I", "C:/app/inc", "-DBOOT" }, snapshot.AllFiles[2].ArgsOverride);
    }
}

/// <summary>
/// The clang target flags come from the tuning file in the data folder, which the test points at a
/// folder of its own.
/// </summary>
[Collection("Environment")]
public class ProjectSnapshotTargetFlagsTests
{
    // The target flags that the defines select are given to every file, also to a file whose
    // arguments equal an earlier file's.
    [Fact]
    public void FilesWithTheSameArgumentsBothGetTheTargetFlags()
    {
        // A fresh GUID-named folder per run, so no tuning file from another run is seen.
        string dataHome = Path.Combine(Path.GetTempPath(), "snapshot-" + Guid.NewGuid().ToString("N"));
        // Saved so the finally block can restore the variable for the other tests in the
        // collection.
        string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            Directory.CreateDirectory(AppHost.CacheRoot);
            // Files passing -D__arm__ match this target's expected macro, which selects the "arm"
            // target.
            var arm = new ClangEngineTuningInfo.KnownTarget { ID = "arm", ExpectedMacros = new[] { "__arm__" } };
            XmlTools.SaveObject(new ClangEngineTuningInfo { KnownTargets = new[] { arm } }, Path.Combine(AppHost.CacheRoot, ClangEngineTuningInfo.FileName));
            var files = new[]
            {
                new KeyValuePair<string, CodeModelEntry>("C:/app/main.c", ProjectSnapshotBuilderTests.Entry("MAIN", "-D__arm__", "-O2")),
                new KeyValuePair<string, CodeModelEntry>("C:/app/util.c", ProjectSnapshotBuilderTests.Entry("UTIL", "-D__arm__", "-O2")),
            };

            // An identity callback, so the expected list below shows the raw argument order.
            var snapshot = ProjectSnapshotBuilder.CreateProjectSnapshot(files, args => args);

            // "--target=arm" sits after the translated arguments and before the include and
            // define. It is present for util.c even though its arguments equal main.c's.
            Assert.Equal(new[] { "-D__arm__", "-O2", "--target=arm", "-I", "C:/app/inc", "-DUTIL" }, snapshot.AllFiles[1].ArgsOverride);
        }
        finally
        {
            // Restored before deleting, and even when an assertion throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(dataHome, true);
        }
    }
}
