using System;
using System.IO;
using ZalmeZa.Debugging;
using Xunit;

/// <summary>
/// The IDE's store of the user's preferences (AppHost.GetServiceRegistry, which the call stack and
/// thread windows take their preferences from): a change handed out for writing is kept across
/// IDE sessions, one that nobody asked to write is not.
/// </summary>
public class PreferenceStoreTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "prefstore-" + Path.GetRandomFileName());

	public void Dispose()
	{
		if (Directory.Exists(dir))
			Directory.Delete(dir, true);
	}

	[Fact]
	public void ChangedPreferencesAreSavedAndReadBackByTheNextSession()
	{
		var chunk = ((IChunkFactory)new PreferenceStore(dir)).CreateChunk<CallStackPreferences>();
		Assert.True(chunk.Current.ShowFunctionArguments);

		chunk.Current.HighlightInactiveFrames = true;
		chunk.Refresh();
		Assert.False(new PreferenceStore(dir).CreateChunk<CallStackPreferences>().Current.HighlightInactiveFrames);

		var edited = chunk.Fetch();
		edited.ShowFunctionArguments = false;
		edited.Columns.MemoryRange = true;
		chunk.Refresh();

		var next = ((IDiagnostics)new PreferenceStore(dir)).b<CallStackPreferences>().CurrentPreferences;
		Assert.False(next.ShowFunctionArguments);
		Assert.True(next.HighlightInactiveFrames);
		Assert.True(next.Columns.MemoryRange);
	}
}
