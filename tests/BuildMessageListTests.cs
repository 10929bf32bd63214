using System.Linq;
using GardaTec.Build;
using Xunit;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

public class BuildMessageListTests
{
    class Log : IMessageLog
    {
        public ItemInfo[] AllMessages { get; set; }
        public event ArgsEventHandler<IMessageLog, CommandEventArgs> MessagesChanged { add { } remove { } }
        public FilterSet ProjectFilters => null;
    }

    static ItemInfo Message(ParsedBuildMessageType type, string file, int line, string text)
    {
        var msg = new BuildMessage { Type = type, Location = new LogSource(file, file, line, 0), Message = text };
        return new ItemInfo(new AttachableBuildMessage(msg), null, null);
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
        var list = new PresentableBuildMessageCollection(log, prefs);

        // The repeated error stays once at top level, errors first; both are counted.
        Assert.Equal(new[] { "'y' undeclared", "unused variable 'x'" }, list.MessageTree.Nodes.Select(n => n.Description).ToArray());
        Assert.Equal(2, list.ErrorsFilter.ItemCount);

        list.ViewMode = BuildMessageViewKind.ByFile;
        var groups = list.MessageTree.Nodes.OfType<PresentableBuildMessageCollection.FileBasedMessageGroupNode>().ToArray();
        // Errors first here too: the file with the error leads; the duplicate stays folded.
        Assert.Equal(new[] { "b.c", "a.c" }, groups.Select(g => g.Description).ToArray());
        Assert.Equal("1 error", groups[0].FileName);
        Assert.Equal(BuildMessageNodeType.Error, groups[0].Type);
    }
}
