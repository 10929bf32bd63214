/*
 * Builds a small tree in a temp folder and checks that FileGlobMatcher.GetMatchingFiles matches a
 * pattern one directory level per segment. It also checks that a root that does not exist gives no
 * files.
 */
using System.IO;
using System.Linq;
using Xunit;

public class FileGlobMatcherTests
{
    [Fact]
    public void MatchesWildcardsLevelByLevel()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(root, "a", "x"));
        Directory.CreateDirectory(Path.Combine(root, "b"));
        File.WriteAllText(Path.Combine(root, "a", "x", "one.c"), "");
        File.WriteAllText(Path.Combine(root, "a", "x", "two.h"), "");
        File.WriteAllText(Path.Combine(root, "b", "three.c"), "");
        try
        {
            // The star matches both a and b at the first level, but only a contains x. The doubled
            // slash does not stop the match, and of one.c and two.h only one.c ends in .c.
            // b/three.c lies one level too shallow. Results are made relative to root with forward
            // slashes.
            var found = FileGlobMatcher.GetMatchingFiles(root, "*/x//*.c").Select(f => f.Substring(root.Length + 1).Replace('\\', '/')).ToArray();
            Assert.Equal(new[] { "a/x/one.c" }, found);
            // A missing root gives an empty result instead of an exception.
            Assert.Empty(FileGlobMatcher.GetMatchingFiles(Path.Combine(root, "missing"), "*.c"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
