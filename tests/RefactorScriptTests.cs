/*
 * Checks FileCollection.RunScript's argument checks, its handling of the work directory and its
 * refusal with ClangEngine.CodeSenseEngine.MissingMessage. It also checks how a FileCollection
 * gathers script files from several search roots. The argument array holds the script, source,
 * flags file, output and extra arguments, then at least one entity name. Each test works in its
 * own GUID-named temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class RefactorScriptTests
{
	static string MakeTempDir()
	{
		// The GUID suffix keeps repeated or parallel runs from sharing a directory.
		var dir = Path.Combine(Path.GetTempPath(), "refactor-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void RefactorRunStopsAtTheMissingEngineAndRemovesItsWorkDirectory()
	{
		var dir = MakeTempDir();
		var script = Path.Combine(dir, "rename.refscript");
		var source = Path.Combine(dir, "main.c");
		File.WriteAllText(script, "[[main]]\n");
		File.WriteAllText(source, "int counter;\nint main(void) { return counter; }\n");
		var work = Path.Combine(dir, "work");
		var log = new List<string>();

		// The arguments as /refactor passes them: script, source, flags file, output, extra
		// arguments, then the names of the entities.
		var ex = Assert.Throws<NotSupportedException>(() => FileCollection.RunScript(work, new[] { script, source, "-", "-", "-", "main" }, log.Add));

		Assert.Equal(ClangEngine.CodeSenseEngine.MissingMessage, ex.Message);
		// Only the processing line is logged before the NotSupportedException, and neither the
		// work directory nor a .out file beside the source is left behind.
		Assert.Equal(new[] { "Processing " + script + "..." }, log);
		Assert.False(Directory.Exists(work));
		Assert.False(File.Exists(Path.ChangeExtension(source, ".out")));
	}

	[Fact]
	public void RefactorRunNeedsAtLeastOneEntityName()
	{
		// Five arguments leave no entity name, so RunScript throws a usage error.
		var ex = Assert.Throws<Exception>(() => FileCollection.RunScript(Path.Combine(Path.GetTempPath(), "unused"), new[] { "a", "b", "-", "-", "-" }, s => { }));
		Assert.StartsWith("Usage: <script> <source>", ex.Message);
	}

	[Fact]
	public void RefactorRunLeavesAnExistingWorkDirectoryAlone()
	{
		var dir = MakeTempDir();
		File.WriteAllText(Path.Combine(dir, "keep.txt"), "x");

		var ex = Assert.Throws<Exception>(() => FileCollection.RunScript(dir, new[] { "s", "src.c", "-", "-", "-", "f" }, s => { }));

		// An existing work directory is refused and its contents kept, whereas a work directory
		// RunScript creates itself is removed on failure.
		Assert.Equal(dir + " already exists", ex.Message);
		Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
	}

	[Fact]
	public void RefactorRunReportsAMissingSourceAndCleansUp()
	{
		var dir = MakeTempDir();
		var work = Path.Combine(dir, "work");
		var missing = Path.Combine(dir, "nowhere.c");

		var ex = Assert.Throws<Exception>(() => FileCollection.RunScript(work, new[] { "s.refscript", missing, "-", "-", "-", "f" }, s => { }));

		// A source file that does not exist is reported by its path, and the work directory is
		// removed.
		Assert.Equal("Missing " + missing, ex.Message);
		Assert.False(Directory.Exists(work));
	}

	[Fact]
	public void ScriptCatalogueLetsALaterRootHideASameNamedScript()
	{
		var first = MakeTempDir();
		var second = MakeTempDir();
		var auxiliary = MakeTempDir();
		File.WriteAllText(Path.Combine(first, "Rename.refscript"), "");
		File.WriteAllText(Path.Combine(first, "Only.refscript"), "");
		File.WriteAllText(Path.Combine(second, "rename.refscript"), "");
		File.WriteAllText(Path.Combine(second, "notes.txt"), "");
		File.WriteAllText(Path.Combine(auxiliary, "Extra.refscript"), "");

		// Only files with the .refscript extension are collected, so notes.txt is ignored.
		var collection = new FileCollection(".refscript");
		collection.AddSearchRoot(auxiliary, true);
		collection.AddSearchRoot(first, false);
		collection.AddSearchRoot(second, false);

		var entries = collection.LoadEntries();

		// MainFile is expected to be the first root added without the auxiliary flag, not the
		// auxiliary root added before it.
		Assert.Equal(first, collection.MainFile);
		// Rename.refscript in the first root is hidden by rename.refscript in the later root, with
		// names compared ignoring case, so three entries remain. Sorting by file name makes the
		// check independent of the order LoadEntries returns.
		Assert.Equal(new[] { Path.Combine(auxiliary, "Extra.refscript"), Path.Combine(first, "Only.refscript"), Path.Combine(second, "rename.refscript") },
			entries.Select(e => e.FilePath).OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToArray());
		// The entry from the root added with true is flagged as auxiliary.
		Assert.True(entries.Single(e => e.FilePath.StartsWith(auxiliary)).IsAuxiliary);
		// The interpreter is not in this tree, so each script keeps the refusal as its load error.
		Assert.All(entries, e => Assert.IsType<NotSupportedException>(e.LoadError));
	}
}
