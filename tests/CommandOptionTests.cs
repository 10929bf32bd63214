/*
 * Checks that an option of type "warning" becomes an enum whose choices are an empty entry plus
 * enabled, disabled and error forms of each configured -W switch.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class CommandOptionTests
{
    [Fact]
    public void WarningOptionOffersTheWarningSwitchChoices()
    {
        var option = new CommandOption.ClassReference();
        Assert.True(option.ApplyAttribute("type", "warning"));
        option.ConfigureEntries(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("-Wshadow", null) });

        Assert.Equal(CommandOption.OptionType.Enum, option.GetEffectiveType());
        // From "-Wshadow" the code derives "-Wno-shadow" and "-Werror=shadow".
        Assert.Equal(new[] { "", "-Wshadow", "-Wno-shadow", "-Werror=shadow" }, option.Values.Select(v => v.Name).ToArray());
    }
}
