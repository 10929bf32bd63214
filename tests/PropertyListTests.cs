/*
 * Tests PropertyList over one group with the ID prefix "com.example.test." and four entries.
 * Default values are keyed by group ID plus entry ID, and lookup needs that full ID.
 */
using System.Collections.Generic;
using BSPEngine;
using Xunit;

public class PropertyListTests
{
    static PropertyList CreateList()
    {
        // The trailing dot makes concatenation give "com.example.test.timeout" and so on.
        var group = new PropertyGroup { Name = "Test settings", UniqueID = "com.example.test." };
        group.Properties.Add(new PropertyEntry.Integral { Name = "Timeout", UniqueID = "timeout", DefaultValue = 30 });
        // No default is set; the expected default "0" is the ValueForFalse text.
        group.Properties.Add(new PropertyEntry.Boolean { Name = "Verbose", UniqueID = "verbose", ValueForTrue = "1", ValueForFalse = "0" });
        // DefaultEntryIndex is zero-based, so 1 selects "safe".
        group.Properties.Add(new PropertyEntry.Enumerated
        {
            Name = "Mode",
            UniqueID = "mode",
            DefaultEntryIndex = 1,
            SuggestionList = new[]
            {
                new PropertyEntry.Enumerated.Suggestion { InternalValue = "fast", UserFriendlyName = "Fast" },
                new PropertyEntry.Enumerated.Suggestion { InternalValue = "safe", UserFriendlyName = "Safe" },
            },
        });
        // No default value, so this entry is expected to be absent from the defaults.
        group.Properties.Add(new PropertyEntry.String { Name = "Extra", UniqueID = "extra" });
        return new PropertyList { PropertyGroups = new List<PropertyGroup> { group } };
    }

    [Fact]
    public void DefaultsAreKeyedByGroupAndEntryID()
    {
        var defaults = CreateList().GetDefaultPropertyValues();
        Assert.Equal("30", defaults["com.example.test.timeout"]);
        Assert.Equal("0", defaults["com.example.test.verbose"]);
        Assert.Equal("safe", defaults["com.example.test.mode"]);
        Assert.False(defaults.ContainsKey("com.example.test.extra"));
    }

    [Fact]
    public void EntriesAreFoundByFullID()
    {
        var list = CreateList();
        Assert.Equal("Mode", list.FindPropertyEntryByUniqueID("com.example.test.mode").Name);
        // The entry ID alone, without the group prefix, finds nothing.
        Assert.Null(list.FindPropertyEntryByUniqueID("mode"));
    }
}
