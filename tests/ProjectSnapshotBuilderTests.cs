using System.Collections.Generic;
using System.Linq;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using Xunit;

public class ProjectSnapshotBuilderTests
{
    static CodeModelEntry Entry(string define, params string[] args)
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

        var snapshot = ProjectSnapshotBuilder.CreateProjectSnapshot(files, args => { calls.Add(string.Join(" ", args)); return args.Select(a => a.ToUpper()).ToArray(); });

        Assert.Equal(new[] { "-O2 -g", "-Os" }, calls.ToArray());
        Assert.Equal(new[] { @"C:\app\main.c", @"C:\app\util.c", @"C:\app\boot.c" }, snapshot.AllFiles.Select(f => f.FullPath).ToArray());
        Assert.Equal(new[] { "-O2", "-G", "-I", "C:/app/inc", "-DUTIL" }, snapshot.AllFiles[1].ArgsOverride);
        Assert.Equal(new[] { "-OS", "-I", "C:/app/inc", "-DBOOT" }, snapshot.AllFiles[2].ArgsOverride);
    }
}
