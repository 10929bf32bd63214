/*
 * A path context is built over settings whose debug part is Android, and its debug subsystem is
 * asked to fill a PropertyPageList. Exactly one Android debug page factory must come out, with the
 * expected icon and title.
 */
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using Xunit;

public class AndroidProjectTests
{
    [Fact]
    public void AnAndroidProjectsDebugPagesIncludeTheAndroidDebugSettingsPage()
    {
        var settings = new VisualGDBProjectSettings2 { Debug = new AndroidDebugSubsystemSettings() };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            var debug = context.GetSubsystem<DebugSubsystemBase>(true);
            var pages = new PropertyPageList(context);
            // Process adds the subsystem's pages to the list. Assert.Single fails if the Android
            // page is added zero times or more than once.
            debug.Process(pages);
            var android = Assert.Single(pages.OfType<AndroidDebugPropertyPage.PropertyPageFactory>());
            Assert.Equal(ProjectPropertyPageIcon.AndroidDebug, android.Icon);
            Assert.Equal("Debug settings", android.Title);
        }
    }
}
