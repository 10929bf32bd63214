/*
 * Tests of PresentableBuildMessageCollection building its display tree from a stub message log. A
 * helper builds each parsed message, and the tests read back the top-level nodes, the error
 * counter and, after a view-mode switch, the per-file groups.
 */
using System.Linq;
using GardaTec.Build;
using Xunit;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

public class BuildMessageListTests
{
    /// <summary>
    /// Minimal IMessageLog: the collection reads AllMessages and ProjectFilters from it, and the
    /// empty MessagesChanged accessors discard every subscription, so no change notification can
    /// reach the collection.
    /// </summary>
    class Log : IMessageLog
    {
        public ItemInfo[] AllMessages { get; set; }
        public event ArgsEventHandler<IMessageLog, CommandEventArgs> MessagesChanged { add { } remove { } }
        public FilterSet ProjectFilters { get; set; }
    }

    /// <summary>
    /// The file path goes into both path arguments of LogSource with column 0; a null scope stands
    /// for a message outside any project.
    /// </summary>
    static ItemInfo Message(ParsedBuildMessageType type, string file, int line, string text, MsBuildLogProjectDeclarationEntry.ProjectScope scope = null)
    {
        var msg = new BuildMessage { Type = type, Location = new LogSource(file, file, line, 0), Message = text };
        return new ItemInfo(new AttachableBuildMessage(msg), scope, null);
    }

    [Fact]
    public void RepeatedMessagesFoldAndFileViewGroupsByFile()
    {
        var log = new Log
        {
            AllMessages = new[]
            {
                Message(ParsedBuildMessageType.Warning, "/src/a.c", 3, "unused variable 'x'"),
                Message(ParsedBuildMessageType.Error, "/src/b.c", 7, "'y' undeclared"),
                Message(ParsedBuildMessageType.Error, "/src/b.c", 7, "'y' undeclared"),
            }
        };
        var prefs = new ObservableValue2<BuildMessageViewPreferences>(new BuildMessageViewPreferences());
        // The collection takes its view preferences as an observable value; defaults are used
        // here.
        var list = new PresentableBuildMessageCollection(log, prefs);

        // The repeated error stays once at top level, errors first; both are counted.
        Assert.Equal(new[] { "'y' undeclared", "unused variable 'x'" }, list.MessageTree.Nodes.Select(n => n.Description).ToArray());
        // The counter gives 2 though the tree shows one node for the identical pair: it counts
        // messages, not nodes.
        Assert.Equal(2, list.ErrorsFilter.ItemCount);

        // The tree is read again after this, since its top-level nodes are now file groups rather
        // than messages.
        list.ViewMode = BuildMessageViewKind.ByFile;
        var groups = list.MessageTree.Nodes.OfType<PresentableBuildMessageCollection.FileBasedMessageGroupNode>().ToArray();
        // Errors first here too: the file with the error leads; the duplicate stays folded.
        Assert.Equal(new[] { "b.c", "a.c" }, groups.Select(g => g.Description).ToArray());
        // In a file group, Description holds the base file name and FileName holds the count
        // summary, "1 error" for the folded pair.
        Assert.Equal("1 error", groups[0].FileName);
        // b.c holds only errors, so its group's Type is Error.
        Assert.Equal(BuildMessageNodeType.Error, groups[0].Type);
    }

    [Fact]
    public void ChosenProjectHidesOtherProjectsMessages()
    {
        // The selected filter object names a.vcxproj with a null second element; each message's
        // scope names its own project file and configuration.
        var log = new Log
        {
            ProjectFilters = new FilterSet { SelectedFilterObject = new FilterSet.ProjectOrFileOrConfigurationPair("/p/a.vcxproj", null) },
            AllMessages = new[]
            {
                Message(ParsedBuildMessageType.Warning, "/src/a.c", 3, "in a", new MsBuildLogProjectDeclarationEntry.ProjectScope("/p/a.vcxproj", "Debug")),
                Message(ParsedBuildMessageType.Warning, "/src/b.c", 5, "in b", new MsBuildLogProjectDeclarationEntry.ProjectScope("/p/b.vcxproj", "Debug")),
            }
        };
        var list = new PresentableBuildMessageCollection(log, new ObservableValue2<BuildMessageViewPreferences>(new BuildMessageViewPreferences()));

        // Both messages stay in Nodes; only "in a", from the selected project, has FilterMatched
        // false, read through the explicit ITreeItem interface.
        Assert.Equal(new[] { "in a" }, list.MessageTree.Nodes.Where(n => !((ITreeItem)n).FilterMatched).Select(n => n.Description).ToArray());
    }
}
