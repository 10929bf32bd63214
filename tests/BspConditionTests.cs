/*
 * One condition tree is built: an MCU ID equality that ignores case, the absence of a framework
 * reference, and a setting matched against a regex. ConditionCompiler must turn it into the right
 * CMake text, and the tree's own IsTrue is evaluated over dictionaries of variables.
 */
using BSPEngine;
using Xunit;

/// <summary>
/// Conditions of a BSP as the CMake files of an embedded project test them.
/// </summary>
public class BspConditionTests
{
    [Fact]
    public void ConditionsBecomeCMakeExpressions()
    {
        var condition = new Condition.And
        {
            Arguments = new Condition[]
            {
                new Condition.Equals { Expression = "$$SYS:MCU_ID$$", ExpectedValue = "chip1234ab", IgnoreCase = true },
                new Condition.Not { Argument = new Condition.ReferencesFramework { FrameworkID = "com.x:usb core" } },
                new Condition.MatchesRegex { Expression = "$$com.x:opt$$", Regex = "^yes" },
            }
        };

        var compiled = ConditionCompiler.Compile(condition);

        // The case-insensitive equality upper-cases both sides: the expected value becomes
        // CHIP1234AB, and an extra line stores the upper-cased BSP_MCU in _tmp1. The names become
        // variables, with com.x:usb core giving BSP_FRAMEWORK_com.x_usb_core and com.x:opt giving
        // BSP_CONFIGURATION_com.x__opt.
        Assert.Equal("(\"${_tmp1}\" STREQUAL \"CHIP1234AB\") AND (NOT (DEFINED BSP_FRAMEWORK_com.x_usb_core)) AND (\"${BSP_CONFIGURATION_com.x__opt}\" MATCHES \"^yes\")", compiled.Expression);
        Assert.Equal(new[] { "string(TOUPPER \"${BSP_MCU}\" _tmp1)" }, compiled.Lines);
        // A null condition compiles to TRUE.
        Assert.Equal("TRUE", ConditionCompiler.Compile(null).Expression);
    }

    /// <summary>
    /// The same tree evaluated over the variables (system ones first, then the method's
    /// settings), as a debug method's auto-program and step checks do.
    /// </summary>
    [Fact]
    public void ConditionsEvaluateOverVariables()
    {
        var condition = new Condition.And
        {
            Arguments = new Condition[]
            {
                new Condition.Equals { Expression = "$$SYS:MCU_ID$$", ExpectedValue = "chip1234ab", IgnoreCase = true },
                new Condition.Not { Argument = new Condition.ReferencesFramework { FrameworkID = "com.x:usb core" } },
                new Condition.MatchesRegex { Expression = "$$com.x:opt$$", Regex = "^yes" },
            }
        };
        // $$SYS:MCU_ID$$ is found in the system dictionary and $$com.x:opt$$ in the settings.
        // "yes, fast" matches ^yes, and CHIP1234AB equals chip1234ab when case is ignored.
        var system = new System.Collections.Generic.Dictionary<string, string> { { "SYS:MCU_ID", "CHIP1234AB" } };
        var settings = new System.Collections.Generic.Dictionary<string, string> { { "com.x:opt", "yes, fast" } };

        Assert.True(condition.IsTrue(system, settings));
        // The third dictionary lists referenced frameworks by ID. Naming com.x:usb core there
        // makes the Not false, so the And is false.
        Assert.False(condition.IsTrue(system, settings, new System.Collections.Generic.Dictionary<string, object> { { "com.x:usb core", null } }));
        // With no settings, $$com.x:opt$$ has no value starting with yes, so the regex fails and
        // the And is false.
        Assert.False(condition.IsTrue(system, null));
    }
}
