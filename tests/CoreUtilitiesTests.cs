/*
 * Checks a set of small utilities, one or two per test. They cover a cleaner that deletes to the
 * trash, path helpers, a string table and its decoder, Unix time, tool-flag merging, indentation,
 * two file-backed stores, a background job runner, varints and a line-based text editor. The
 * constructor creates a fresh temporary directory for each test. Dispose deletes it with
 * everything in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class CoreUtilitiesTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "s11-" + Guid.NewGuid().ToString("N"));

    public CoreUtilitiesTests()
    {
        Directory.CreateDirectory(_Dir);
    }

    public void Dispose()
    {
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    [Fact]
    public void CleanerDeletesADirectoryTree()
    {
        var tree = Path.Combine(_Dir, "obj");
        Directory.CreateDirectory(Path.Combine(tree, "Debug", "sub"));
        File.WriteAllText(Path.Combine(tree, "Debug", "a.o"), "x");
        File.WriteAllText(Path.Combine(tree, "Debug", "sub", "b.o"), "y");

        // The whole tree goes, files in nested folders included.
        Cleaner.DeleteToTrash(tree, null);

        Assert.False(Directory.Exists(tree));
    }

    [Fact]
    public void CleanerCountsAMissingPathAsAFailureUnlessToldToIgnoreIt()
    {
        var missing = Path.Combine(_Dir, "nothing-here");

        var ex = Assert.Throws<Exception>(() => Cleaner.DeleteToTrash(missing, null));
        // The missing path counts as one failed item.
        Assert.Equal("Failed to delete 1 items.", ex.Message);
        // With the third argument true, a missing path is not a failure, so nothing throws.
        Cleaner.DeleteToTrash(missing, null, true);
    }

    [Fact]
    public void CommonDirectoryEndsAtTheLastSharedSeparator()
    {
        // "/src/APP" still matches when compared without case. "mod.c" and "modem.c" share "mod",
        // but the result stops at the last shared separator.
        Assert.Equal("/src/app", NativePath.GetCommonDirectory(new[] { "/src/app/main.c", "/src/APP/mod.c", "/src/app/modem.c" }));
        // Paths with no directory part share none, giving null.
        Assert.Null(NativePath.GetCommonDirectory(new[] { "a.c", "b.c" }));
    }

    [Fact]
    public void StringTableGivesBackEachInternedString()
    {
        var table = new StringTable();
        int first = table.Intern("main.c");
        int second = table.Intern("util.h");

        Assert.Equal(first, table.Intern("main.c"));
        // The empty string is always offset 0. Re-interning "main.c" returns its first offset, and
        // FindOffset gives -1 for a string never interned.
        Assert.Equal(0, table.Intern(""));
        Assert.Equal("main.c", table.GetString(first));
        Assert.Equal("util.h", table.GetString(second));
        Assert.Equal("", table.GetString(0));
        Assert.Equal(-1, table.FindOffset("other"));

        // The serialized table is read back through a decoder, with the offsets the table handed
        // out.
        var decoder = new ResourceDecoder(table.ToByteArray());
        Assert.Equal("util.h", decoder.GetString(second));
    }

    [Fact]
    public void UnixSecondsCountFromTheEpochAndClampBeforeIt()
    {
        // One day after the epoch is 24 × 3600 = 86400 seconds.
        Assert.Equal(86400, new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToUnixSeconds());
        // Dates before the epoch come out as 0, not negative.
        Assert.Equal(0L, new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToUnixSecondsLong());
    }

    [Fact]
    public void PathsCompareAcrossSlashesAndCase()
    {
        // Slashes, case and a "./" segment are all normalised before comparing.
        Assert.True(NativePath.ArePathsEqual(@"C:\Work\Proj\main.c", "c:/work/proj/./main.c"));
        Assert.False(NativePath.ArePathsEqual(@"C:\Work\Proj\main.c", @"C:\Work\main.c"));
        // From /home/u/app, going up one level and into lib gives "../lib/x.c".
        Assert.Equal("../lib/x.c", PathUtil.Transform("/home/u/app", "/home/u/lib/x.c", PathUtil.PathSemanticsOptions.Relative, MeldeTia.Tools.PathSemanticsFlags.Default));
        Assert.Equal("/opt/x.c", PathUtil.Transform("/home/u/app", "/opt/x.c", PathUtil.PathSemanticsOptions.FullPath, MeldeTia.Tools.PathSemanticsFlags.Default));
    }

    [Fact]
    public void MergedToolFlagsJoinBothSidesAndTakeTheNewLinkerScript()
    {
        var device = new BSPEngine.ToolFlags { COMMONFLAGS = "-mcpu=cortex-m4", LinkerScript = "flash.ld", AdditionalLibraries = new[] { "m" } };
        // The merge adds the second flags to the device's: COMMONFLAGS joined with a space,
        // libraries appended, and the new linker script taking over. The device object itself
        // keeps "flash.ld".
        var merged = device.Merge(new BSPEngine.ToolFlags { COMMONFLAGS = "-g", LinkerScript = "ram.ld", AdditionalLibraries = new[] { "c" } });

        var snapshot = new LinkerFlagsSnapshot(merged, merged.LinkerScript);

        Assert.Equal("-mcpu=cortex-m4 -g", merged.COMMONFLAGS);
        Assert.Equal(new[] { "m", "c" }, snapshot.Libraries);
        Assert.Equal("ram.ld", snapshot.Label);
        Assert.Equal("flash.ld", device.LinkerScript);
        // Without the device-specific part, the linker flags are the script as `-T` and then one
        // `-l` per library, in order.
        Assert.Equal("-Tram.ld -lm -lc", merged.GetEffectiveLDFLAGS(BSPEngine.ToolFlags.LDFlagComponent.All & ~BSPEngine.ToolFlags.LDFlagComponent.DeviceSpecificSettings));
    }

    [Fact]
    public void IndentationMovesALineFromOnePrefixToAnother()
    {
        // Four spaces (4 columns) against an old prefix of two tabs (8) and a new prefix of two
        // spaces: no text match, so 2 + (8 - 4) = 6 columns.
        Assert.Equal("      ", Indentation.MergeIndentation("    ", "\t\t", "  ", new IndentOptions(4, false)));
        // With tabs allowed, the same 6 columns become one tab (4) plus two spaces.
        Assert.Equal("\t  ", Indentation.MergeIndentation("    ", "\t\t", "  ", new IndentOptions(4, true)));
        Assert.Equal("  \t", Indentation.MergeIndentation("\t", "\t\t", "  ", new IndentOptions(4, false)));
    }

    /// <summary>
    /// A preset that the stores write as XML. The base class records the file it was saved to in
    /// SavedFileName.
    /// </summary>
    public class StoredPreset : BSPEngine.XmlTools.SerializableObjectWithFileNameTracking
    {
        public string Name;
        public int Value;
    }

    [Fact]
    public void FileStoreKeepsOneFilePerItemAndListsTheNewestFirst()
    {
        var errors = new System.Collections.Generic.List<string>();
        // Files are named from each preset's Name. Unreadable files are reported through the error
        // callback with their path.
        var store = new FileStore<StoredPreset>(_Dir, ".xml", p => p.Name, (file, ex) => errors.Add(file));

        var older = new StoredPreset { Name = "board.v1/debug", Value = 1 };
        Assert.True(store.TrySave(older, null));
        // The "." and "/" in the name become "_" in the file name.
        Assert.Equal(Path.Combine(_Dir, "board_v1_debug.xml"), older.SavedFileName);
        Assert.True(store.TrySave(new StoredPreset { Name = "release", Value = 2 }, null));
        // The first preset is backdated an hour so that "release" is the newer file.
        File.SetLastWriteTimeUtc(older.SavedFileName, DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(_Dir, "broken.xml"), "<StoredPreset><Value>x");

        var all = store.GetAll();

        // The newest file comes first. "broken.xml" is left out and reported, not thrown.
        Assert.Equal(new[] { "release", "board.v1/debug" }, all.Select(p => p.Name).ToArray());
        Assert.Equal(1, all[1].Value);
        Assert.Equal(new[] { Path.Combine(_Dir, "broken.xml") }, errors);
        Assert.Equal(2, store.TryLoad("release").Value);
        Assert.Null(store.TryLoad("missing"));
    }

    /// <summary>
    /// A job that signals when it starts and when it is disposed. When asked to, it polls
    /// `processor.IsReady` and records in SawCancel whether that became true, which the replace
    /// test takes as the cancel request.
    /// </summary>
    class BlockingJob : IWorkItem
    {
        public readonly ManualResetEvent Started = new ManualResetEvent(false);
        public readonly ManualResetEvent Disposed = new ManualResetEvent(false);
        public bool SawCancel;
        readonly bool _WaitForCancel;

        public BlockingJob(bool waitForCancel) => _WaitForCancel = waitForCancel;

        public bool NeedsGUIThreadCompletion => false;

        public void Run(IWorkProcessor processor)
        {
            Started.Set();
            if (!_WaitForCancel)
                return;
            // The 10 s deadline ends the wait even if no cancel ever comes, so a failure shows up
            // as an assertion.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!processor.IsReady && DateTime.Now < deadline)
                Thread.Sleep(10);
            SawCancel = processor.IsReady;
        }

        public void CompleteFromGUIThread() => throw new InvalidOperationException();

        public void Dispose() => Disposed.Set();
    }

    [Fact]
    public void BackgroundJobRunnerCancelsAReplacedJobAndSkipsWhileBusy()
    {
        // The error handler rethrows, so a fault inside a job is not swallowed.
        var runner = new BackgroundJobRunner(null, ex => throw ex);
        var first = new BlockingJob(true);
        Assert.True(runner.Submit(first));
        Assert.True(first.Started.WaitOne(10000));

        var skipped = new BlockingJob(false);
        // While the first job runs, Skip mode returns false and disposes the new job without
        // starting it.
        Assert.False(runner.Submit(skipped, BackgroundJobRunner.JobStartMode.Skip));
        Assert.True(skipped.Disposed.WaitOne(0));
        Assert.False(skipped.Started.WaitOne(0));

        var second = new BlockingJob(false);
        // Replace cancels the running job. The first job sees IsReady, both jobs end disposed, and
        // the second one has started.
        Assert.True(runner.Submit(second, BackgroundJobRunner.JobStartMode.Replace));

        Assert.True(second.Disposed.WaitOne(10000));
        Assert.True(first.Disposed.WaitOne(10000));
        Assert.True(first.SawCancel);
        Assert.True(second.Started.WaitOne(0));
    }

    /// <summary>
    /// Runs and disposals are counted with Interlocked because the runner calls them on its own
    /// thread. The 300 ms sleep keeps the job busy a while.
    /// </summary>
    class CountingJob : IWorkItem
    {
        public int Runs, Disposals;
        public bool NeedsGUIThreadCompletion => false;
        public void Run(IWorkProcessor processor) { Interlocked.Increment(ref Runs); Thread.Sleep(300); }
        public void CompleteFromGUIThread() => throw new InvalidOperationException();
        public void Dispose() => Interlocked.Increment(ref Disposals);
    }

    [Fact]
    public void BackgroundJobRunnerRunsAJobSubmittedAfterCancelOnce()
    {
        var runner = new BackgroundJobRunner(null, ex => throw ex);
        var first = new BlockingJob(true);
        Assert.True(runner.Submit(first));
        Assert.True(first.Started.WaitOne(10000));

        // A job submitted right after Cancel must still run exactly once.
        runner.Cancel();
        var next = new CountingJob();
        Assert.True(runner.Submit(next));

        Assert.True(first.Disposed.WaitOne(10000));
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref next.Disposals) != 0, 10000));
        // The extra wait gives a second, wrong run time to show up before the counts are checked.
        Thread.Sleep(500);
        Assert.Equal(1, next.Runs);
        Assert.Equal(1, next.Disposals);
    }

    [Fact]
    public void VarintsTakeSevenBitsAByteAndSignExtendOnRequest()
    {
        var data = new MeldeTia.Collections.CompactArray<byte>(2, 4, 3);
        // 300 is 0b100101100. Its low seven bits (0x2C) plus the continuation bit give 0xAC, then
        // 300 >> 7 = 2 gives 0x02. A signed -1 is the single byte 0x7F.
        data.WriteVarint(300, false);
        data.WriteVarint(-1, true);
        data.WriteVarint(-200, true);
        var bytes = data.ToArray();

        Assert.Equal(new byte[] { 0xAC, 0x02, 0x7F }, bytes.Take(3).ToArray());
        int ptr = 0;
        Assert.Equal(300L, bytes.ReadVarint(ref ptr, false));
        Assert.Equal(-1L, bytes.ReadVarint(ref ptr, true));
        Assert.Equal(-200L, bytes.ReadVarint(ref ptr, true));
        // The three reads use up every byte written.
        Assert.Equal(bytes.Length, ptr);
        // A last byte with its continuation bit set runs past the end of the buffer.
        Assert.Throws<Exception>(() => { int start = 0; new byte[] { 0x80 }.ReadVarint(ref start, false); });
    }

    [Fact]
    public void TextEditorSplitsALineAroundInsertedLinesAndJoinsItBackOnDelete()
    {
        var editor = new TextEditor();
        // The text mixes CRLF and LF endings, and the trailing "\n" leaves an empty last line.
        editor.LoadText("int main()\r\n{\r\n}\n");

        var end = editor.InsertText(new TextDocument.TextPosition(4, 0), "a;\nint b;\nint ");

        Assert.Equal(new[] { "int a;", "int b;", "int main()", "{", "}", "" }, editor.ToArray());
        Assert.Equal(2, end.Line);
        Assert.Equal(4, end.Column);
        // The new first line ends with the inserted "\n", while the split-off tail keeps its
        // original "\r\n".
        Assert.Equal("\n", editor.GetLineWithEnding(0));
        Assert.Equal("\r\n", editor.GetLineWithEnding(2));

        // Deleting from (0,4) to (2,4) the way the undoable editor does: trim both ends, drop the
        // lines between, then join the two ends.
        Assert.Equal("a;", editor.ReplaceInLine(0, 4, -1, "", TextDocument.LineEnding.CarriageReturnLineFeed));
        editor.ReplaceInLine(2, 0, 4, "", TextDocument.LineEnding.CarriageReturnLineFeed);
        editor.RemoveLines(1, 1);
        ((ILineRefresher)editor).RefreshLine(0);

        Assert.Equal(new[] { "int main()", "{", "}", "" }, editor.ToArray());
        Assert.Equal("\r\n", editor.GetLineWithEnding(0));
    }

    [Fact]
    public void SerializedFileStoreSeesAChangedFileWhileItIsReadOftenerThanOnceASecond()
    {
        var path = Path.Combine(_Dir, "settings.xml");
        BSPEngine.XmlTools.SaveObject(new StoredPreset { Name = "a", Value = 1 }, path);
        // The store loads the file once here. The loop below sees a value only if the store
        // notices the change.
        var store = new SerializedFileStore<StoredPreset>(path);
        Assert.Equal(1, store.Data.Value);

        BSPEngine.XmlTools.SaveObject(new StoredPreset { Name = "a", Value = 2 }, path);
        // The write time is moved a minute ahead, so it differs from the one seen at load time.
        File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));

        // Read every 100 ms for 3 s: a check is due once a second, so the new value shows up.
        int value = 0;
        // 30 reads 100 ms apart span 3 s. The loop stops as soon as the new value appears.
        for (int i = 0; i < 30 && value != 2; i++)
        {
            Thread.Sleep(100);
            value = store.Data.Value;
        }
        Assert.Equal(2, value);
    }
}
