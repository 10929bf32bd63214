using System.IO;
using VisualGDB;
using Xunit;

[Collection("AppHost")]
public class PathFixSuggestionTests
{
    /// <summary>
    /// A file that the session downloaded into the remote source cache gets the path mapping
    /// suggestion naming the remote file it came from; a file outside the cache without breakpoints
    /// gets none, and hiding the suggestion for the session silences the provider without turning
    /// the suggestions off for good.
    /// </summary>
    [Fact]
    public void ADownloadedFileIsOfferedAPathMappingRuleUntilHidden()
    {
        var previousRunner = AppHost.ActionRunner;
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var host = new GdbCompletionHost(new GdbSession2(new GDBController.GDBSettings(), GdbSessionTests.GdbPatterns()));
            var provider = new PathFixSuggestionProvider(host);
            string downloaded = Path.Combine(SourceMappingContext.CacheRoot, "user@build", "usr", "src", "lib", "util.c");

            var model = provider.FindFixModel(downloaded);
            Assert.NotNull(model);
            Assert.Contains("'/usr/src/lib/util.c'", model.Text);
            Assert.Same(model, provider.FindFixModel(downloaded));
            Assert.Null(provider.FindFixModel(Path.Combine(Path.GetTempPath(), "main.c")));

            int changes = 0;
            provider.SuggestionChanged += (s, e) => changes++;
            model.Hide(false);
            Assert.Equal(1, changes);
            Assert.Null(provider.FindFixModel(downloaded));
            Assert.True(AppHost.ActionRunner.Settings.Common.Debug.ShowPathFixTooltip);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }
}
