/*
 * Checks two things. A console buffer keeps a bounded tail of its text, counts its memory, and
 * offers two kinds of reset. A command-line action exports to a Windows batch file that changes to
 * the working directory, sets the environment and runs the command.
 */
using System;
using System.IO;
using VisualGDB.Add_In;
using ZalmeZa.Commands;
using Xunit;

public class ConsoleOutputTests
{
    [Fact]
    public void ConsoleKeepsItsLastLinesUpToTheLimitAndNothingAfterAReset()
    {
        var console = new ConsoleBuffer { MaximumLines = 2 };
        console.Append("one\ntwo\nthr");
        // "thr" and "ee" join across the two appends. With a limit of 2, "one" is dropped and
        // "four" stays as the open last line.
        console.Append("ee\nfour");
        Assert.Equal("two\nthree\nfour", console.AllText);
        // Memory is counted at two bytes per char: 14 chars give 28.
        Assert.Equal(("two\nthree\nfour").Length * sizeof(char), console.MemoryUse);

        // Clearing keeps the console; resetting an overflowing one keeps nothing more of it.
        console.DeleteBufferAndBackup();
        console.Append("five\n");
        Assert.Equal("five\n", console.AllText);
        console.DeleteAndStopTracking();
        console.Append("six\n");
        Assert.Equal("", console.AllText);
        Assert.Equal(0, console.MemoryUse);
    }

    [Fact]
    public void ExportedBatchFileRunsTheCommandInItsDirectoryWithItsEnvironment()
    {
        string file = Path.Combine(Path.GetTempPath(), "ConsoleOutputTests-" + Guid.NewGuid().ToString("N") + ".bat");
        try
        {
            var action = new CommandLineAction { Command = @"C:\Tools\My Tool\tool.exe", Arguments = "-v build", WorkingDirectory = @"C:\work", Environment = new ModifiedEnvirionment() };
            action.Environment.Set("MODE", "debug");
            BatchFileExporter.Export(action, file);

            // The command path holds a space, so it is quoted. `cd /d` also switches the drive.
            Assert.Equal(new[] { "@echo off", "cd /d \"C:\\work\"", "set MODE=debug", "\"C:\\Tools\\My Tool\\tool.exe\" -v build" }, File.ReadAllLines(file));
            // Exporting a null action throws instead of writing a file.
            Assert.Throws<Exception>(() => BatchFileExporter.Export(null, file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
