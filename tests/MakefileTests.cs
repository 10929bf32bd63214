/*
 * Exercises the in-memory Makefile model built from a file name and an array of lines, so no file
 * is read from disk. One test reads tool flags from a configuration flags file; the others read
 * Android.mk modules, change them, write them back with UpdateAndroidModules and re-read the text
 * from ToString. ToString joins lines with "\r\n", which is why each re-read splits on that
 * separator. The last test checks that assignment-like text inside a rule recipe is not taken for
 * a variable.
 */
using System.Linq;
using VisualGDB.Android;
using Xunit;

/// <summary>
/// The makefile model (part 004's Makefile) on the files that make and NDK projects keep: a
/// configuration's flags file and an Android.mk with its modules.
/// </summary>
public class MakefileTests
{
    [Fact]
    public void FlagsFileGivesToolFlagsWithTheLinkerScriptOutOfLDFLAGS()
    {
        var makefile = new Makefile("debug.mak", new[]
        {
            "BINARYDIR := Debug",
            "INCLUDE_DIRS := inc \\",
            "\tlib/inc",
            "PREPROCESSOR_MACROS := DEBUG 'MODE=A|B'",
            "LDFLAGS := -Wl,--gc-sections -Wl,-Tflash.ld",
            "START_GROUP := -Wl,--start-group",
            "END_GROUP := -Wl,--end-group",
        });

        var flags = makefile.ReadToolFlags();
        // The trailing backslash joins "\tlib/inc" to the INCLUDE_DIRS line, and the leading tab
        // is not part of the second item.
        Assert.Equal(new[] { "inc", "lib/inc" }, flags.IncludeDirectories);
        // The single-quoted 'MODE=A|B' stays one macro with its quotes removed, even though it
        // contains a pipe.
        Assert.Equal(new[] { "DEBUG", "MODE=A|B" }, flags.PreprocessorMacros);
        // "-Wl,-Tflash.ld" is moved out of LDFLAGS into LinkerScript, leaving only
        // "-Wl,--gc-sections" in LDFLAGS.
        Assert.Equal("flash.ld", flags.LinkerScript);
        Assert.Equal("-Wl,--gc-sections", flags.LDFLAGS);
        Assert.Equal("-Wl,--start-group", flags.StartGroup);
        Assert.Equal("-Wl,--end-group", flags.EndGroup);
    }

    [Fact]
    public void AndroidMkModulesAreReadAndANewOneIsWrittenBack()
    {
        var makefile = new Makefile("Android.mk", new[]
        {
            "LOCAL_PATH := $(call my-dir)",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := prebuilt",
            "LOCAL_SRC_FILES := libs/libfoo.so",
            "include $(PREBUILT_SHARED_LIBRARY)",
            "",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := app",
            "LOCAL_SRC_FILES := main.cpp util.cpp",
            "LOCAL_CFLAGS := -O0",
            "LOCAL_SHARED_LIBRARIES := prebuilt",
            "include $(BUILD_SHARED_LIBRARY)",
        });

        // Each module runs from "include $(CLEAR_VARS)" to the include that names its build type.
        // That closing include gives OutputType.
        var modules = makefile.GetAndroidModules();
        Assert.Equal(new[] { "prebuilt", "app" }, modules.Select(m => m.Name));
        // "libs/libfoo.so" gives "foo": the folder, the "lib" prefix and the ".so" extension are
        // removed.
        Assert.Equal("foo", Makefile.GetLibraryName(modules[0]));
        Assert.Equal(AndroidModuleType.BUILD_SHARED_LIBRARY, modules[1].OutputType);
        Assert.Equal(new[] { "main.cpp", "util.cpp" }, modules[1].LocalSourceFiles);
        Assert.Equal("-O0", modules[1].Flags.CFLAGS);
        Assert.Equal(new[] { "prebuilt" }, modules[1].Flags.SharedLibraries);

        modules[1].Flags.CFLAGS += " -gdwarf-2";
        modules.Add(new AndroidModule { Name = "tool", LocalSourceFiles = new[] { "tool.c" }, OutputType = AndroidModuleType.BUILD_EXECUTABLE });
        // Writes back the changed CFLAGS of "app" and the new "tool" module. The re-read below
        // shows the new module is appended after the existing ones.
        makefile.UpdateAndroidModules(modules);

        var reread = new Makefile("Android.mk", makefile.ToString().Split(new[] { "\r\n" }, System.StringSplitOptions.None)).GetAndroidModules();
        Assert.Equal(new[] { "prebuilt", "app", "tool" }, reread.Select(m => m.Name));
        Assert.Equal("-O0 -gdwarf-2", reread[1].Flags.CFLAGS);
        Assert.Equal(AndroidModuleType.BUILD_EXECUTABLE, reread[2].OutputType);
    }

    [Fact]
    public void AndroidMkModulesLeftOutOfTheListAreAllRemoved()
    {
        var makefile = new Makefile("Android.mk", new[]
        {
            "LOCAL_PATH := $(call my-dir)",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := first",
            "LOCAL_SRC_FILES := first.c",
            "include $(BUILD_SHARED_LIBRARY)",
            "",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := app",
            "LOCAL_SRC_FILES := main.cpp",
            "include $(BUILD_SHARED_LIBRARY)",
            "",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := last",
            "LOCAL_SRC_FILES := last.c",
            "include $(BUILD_SHARED_LIBRARY)",
        });

        // Only the middle module is kept, so modules both before and after it must be removed from
        // the text.
        makefile.UpdateAndroidModules(makefile.GetAndroidModules().Where(m => m.Name == "app").ToList());

        var reread = new Makefile("Android.mk", makefile.ToString().Split(new[] { "\r\n" }, System.StringSplitOptions.None)).GetAndroidModules();
        Assert.Equal(new[] { "app" }, reread.Select(m => m.Name));
        Assert.Equal(new[] { "main.cpp" }, reread[0].LocalSourceFiles);
    }

    [Fact]
    public void AndroidMkModuleAfterAContinuedSourceListReadsOnlyItsOwnLines()
    {
        // "lib" has a source list continued over six lines. "headers" has no LOCAL_SRC_FILES, so
        // the continued lines of "lib" must not leak into it.
        var modules = new Makefile("Android.mk", new[]
        {
            "LOCAL_PATH := $(call my-dir)",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := lib",
            "LOCAL_SRC_FILES := a.c \\",
            "\tb.c \\",
            "\tc.c \\",
            "\td.c \\",
            "\te.c \\",
            "\tf.c",
            "include $(BUILD_STATIC_LIBRARY)",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := headers",
            "include $(BUILD_STATIC_LIBRARY)",
            "include $(CLEAR_VARS)",
            "LOCAL_MODULE := app",
            "LOCAL_SRC_FILES := main.c",
            "include $(BUILD_SHARED_LIBRARY)",
        }).GetAndroidModules();

        Assert.Equal(new[] { "lib", "headers", "app" }, modules.Select(m => m.Name));
        // A module with no LOCAL_SRC_FILES line gets null, not an empty array.
        Assert.Null(modules[1].LocalSourceFiles);
    }

    [Fact]
    public void AnAssignmentInARuleRecipeStaysPartOfTheRecipe()
    {
        var makefile = new Makefile("Makefile", new[]
        {
            "all:",
            "\tCFLAGS=-O2 $(MAKE) -C lib",
            "",
            "CFLAGS := -g",
        });

        // The recipe line "\tCFLAGS=-O2 ..." is not an assignment, so only the top-level "CFLAGS
        // := -g" is found.
        Assert.Equal("-g", makefile.GetValue("CFLAGS", 0, -1));
        makefile.SetOrAddVariable("CFLAGS", "-O0", Makefile.AssignmentOperator.Simple);
        // After the update the recipe line is still there word for word, with its "\r\n" line end.
        Assert.Contains("\tCFLAGS=-O2 $(MAKE) -C lib\r\n", makefile.ToString());
        Assert.Equal("-O0", makefile.GetValue("CFLAGS", 0, -1));
    }
}
