/*
 * Saves tracing preferences to a temporary file, loads them into a second instance, and then
 * remaps their keys as if tracepoints had moved. Item modes, view values and favourites are set on
 * one ITraceLogSink and read back from the other. Dispose removes the temp folder and everything
 * written into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using ZalmeZa.FileFormats.TraceFiles;
using Xunit;

/// <summary>
/// Tracing preferences of a project's tracepoint cache (traceprefs.xml): how traced items are
/// recorded and the favourite tracepoints, kept across sessions and following moved tracepoints.
/// </summary>
public class TracingPreferencesTests : IDisposable
{
    /// <summary>
    /// The random name keeps test instances apart; Save writes into a tracing subfolder that does
    /// not exist yet.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "traceprefs-" + Path.GetRandomFileName());

    public void Dispose()
    {
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
    }

    [Fact]
    public void PreferencesWrittenToTheFileAreReadBackAndFollowMovedTracepoints()
    {
        var atLine10 = new PersistentTracepointLocation("main.c", null, "10");
        var atLine20 = new PersistentTracepointLocation("main.c", null, "20");
        var prefs = new ITraceLogSink();
        prefs.SetItemMode("locals", "counter", VariableTraceMode.Deep);
        // A mode of None is not stored as an entry, so the loaded group has no key for it.
        prefs.SetItemMode("locals", "unused", VariableTraceMode.None);
        prefs.SetFavoriteTracepoint(atLine10, true);
        prefs.SetFavoriteTracepoint(atLine20, true);
        prefs.SetViewValue("counter", "hex");

        string file = Path.Combine(dir, "tracing", "traceprefs.xml");
        prefs.Save(file);
        var loaded = new ITraceLogSink();
        loaded.Load(file);

        Assert.Equal(VariableTraceMode.Deep, loaded.GetGroupModes("locals")["counter"]);
        Assert.False(loaded.GetGroupModes("locals").ContainsKey("unused"));
        Assert.Equal("hex", loaded.GetViewValue("counter"));
        Assert.True(loaded.IsFavoriteTracepoint(atLine20));

        // Line 10 moved to 12 and line 20 was deleted by an edit.
        var atLine12 = new PersistentTracepointLocation("main.c", null, "12");
        loaded.UpdateCustomizationKeys(new Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> { { atLine10, atLine12 }, { atLine20, default(PersistentTracepointLocation) } });
        Assert.True(loaded.IsFavoriteTracepoint(atLine12));
        Assert.False(loaded.IsFavoriteTracepoint(atLine10));
        Assert.False(loaded.IsFavoriteTracepoint(atLine20));
    }
}
