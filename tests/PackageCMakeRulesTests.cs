/*
 * Writes a package description into a fresh temporary folder, runs the generator for framework
 * packages or for board packages, and checks the generated CMake text. Expected lines are joined
 * with Environment.NewLine, so the assertions match the separator the generators write on the
 * running platform. Each test deletes its folder in finally, whatever the assertions did.
 */
using System;
using System.IO;
using BSPEngine;
using Xunit;

/// <summary>
/// The CMake rules of embedded packages, as the runner's /cmake switch and the package installer
/// write them.
/// </summary>
public class PackageCMakeRulesTests
{
    /// <summary>
    /// /cmake on a framework package's folder: its EFP.xml becomes framework.cmake, one target per
    /// framework with its files (a conditional one in an if() block), include directories and
    /// configuration defaults; the version stamp beside it makes f() report the rules present.
    /// </summary>
    [Fact]
    public void RunnerRegeneratesFrameworkPackageRules()
    {
        // A GUID name keeps concurrent runs and leftover folders from colliding.
        string dir = Path.Combine(Path.GetTempPath(), "efp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var properties = new PropertyList();
            // The group ID ends with a colon and the property ID follows it, giving the key
            // com.x.usb:speed that the macro and the file condition below use. In CMake variable
            // names that colon becomes two underscores: BSP_CONFIGURATION_com.x.usb__speed.
            properties.PropertyGroups.Add(new PropertyGroup { UniqueID = "com.x.usb:", Properties = { new PropertyEntry.String { UniqueID = "speed", DefaultValue = "full" } } });
            var efp = new EmbeddedFrameworkPackage
            {
                PackageID = "com.x.usb",
                PackageVersion = "1.0",
                Frameworks = new[]
                {
                    new EmbeddedFramework
                    {
                        // In target names the colon and the space each become one underscore, so
                        // com.x:usb core turns into the target com.x_usb_core.
                        ID = "com.x:usb core",
                        UserFriendlyName = "USB Core",
                        AdditionalSourceFiles = new[] { "$$SYS:FRAMEWORK_ROOT$$/usb.c", "$$SYS:FRAMEWORK_ROOT$$/hs.c" },
                        AdditionalIncludeDirs = new[] { "$$SYS:FRAMEWORK_ROOT$$/inc" },
                        AdditionalPreprocessorMacros = new[] { "USB_SPEED=$$com.x.usb:speed$$" },
                        ConfigurableProperties = properties,
                    }
                },
                FileConditions = new[]
                {
                    new FileCondition { FilePath = "$$SYS:FRAMEWORK_ROOT$$/hs.c", ConditionToInclude = new Condition.Equals { Expression = "$$com.x.usb:speed$$", ExpectedValue = "high" } }
                },
            };
            XmlTools.SaveObject(efp, Path.Combine(dir, "EFP.xml"), PropertyEntry.EntryTypes);
            Assert.False(FrameworkFileChecks.f(dir));

            FrameworkFileChecks.WriteRules(null, dir, true);

            Assert.True(FrameworkFileChecks.f(dir));
            string rules = File.ReadAllText(Path.Combine(dir, "framework.cmake"));
            // FRAMEWORK_ROOT is taken from the folder of the generated file, so
            // $$SYS:FRAMEWORK_ROOT$$/usb.c becomes ${FRAMEWORK_ROOT}/usb.c wherever the package is
            // unpacked.
            Assert.Contains("set(FRAMEWORK_ROOT \"${CMAKE_CURRENT_LIST_DIR}\")", rules);
            // The target is defined only when the project requests the framework through
            // BSP_FRAMEWORK_com.x_usb_core and no target of that name exists yet, so including the
            // file twice does not define it again.
            Assert.Contains("if((DEFINED BSP_FRAMEWORK_com.x_usb_core) AND (NOT TARGET com.x_usb_core))", rules);
            // A property default is set only when the variable is not already defined, so a value
            // given by the project wins. Here speed defaults to full.
            Assert.Contains("\tif(NOT DEFINED BSP_CONFIGURATION_com.x.usb__speed)\r\n\t\tset(BSP_CONFIGURATION_com.x.usb__speed \"full\")".Replace("\r\n", Environment.NewLine), rules);
            Assert.Contains("\tlist(APPEND com.x_usb_core_SOURCES \"${FRAMEWORK_ROOT}/usb.c\")", rules);
            // With the default of full, hs.c is compiled only when the project sets speed to high.
            Assert.Contains("\tif(\"${BSP_CONFIGURATION_com.x.usb__speed}\" STREQUAL \"high\")" + Environment.NewLine + "\t\tlist(APPEND com.x_usb_core_SOURCES \"${FRAMEWORK_ROOT}/hs.c\")", rules);
            Assert.Contains("add_library(com.x_usb_core STATIC ${com.x_usb_core_SOURCES})", rules);
            Assert.Contains("target_include_directories(com.x_usb_core PUBLIC \"${FRAMEWORK_ROOT}/inc\")", rules);
            // A macro that refers to a configurable property becomes a CMake variable reference:
            // USB_SPEED=$$com.x.usb:speed$$ turns into
            // USB_SPEED=${BSP_CONFIGURATION_com.x.usb__speed}.
            Assert.Contains("target_compile_definitions(com.x_usb_core PUBLIC \"USB_SPEED=${BSP_CONFIGURATION_com.x.usb__speed}\")", rules);
            Assert.Contains("set(com.x_usb_core_FRAMEWORK_CAPTION \"USB Core\" CACHE INTERNAL \"\")", rules);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A BSP's rules select the device's and its family's settings and hold the frameworks it
    /// ships; installing (no force) leaves rules that the package brought, regenerating (force)
    /// replaces them.
    /// </summary>
    [Fact]
    public void BspRulesFollowTheDeviceAndForce()
    {
        string dir = Path.Combine(Path.GetTempPath(), "bsp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var bsp = new BoardSupportPackage
            {
                PackageID = "com.x.chips",
                MCUFamilies = new[] { new MCUFamily { ID = "CHIP1", CompilationFlags = new ToolFlags { COMMONFLAGS = "-mcpu=cortex-m4", IncludeDirectories = new[] { "$$SYS:BSP_ROOT$$/CHIP1/inc" } } } },
                SupportedMCUs = new[] { new MCU { ID = "CHIP1A", FamilyID = "CHIP1", AdditionalSystemVars = new[] { new SysVarEntry { Key = "com.x.chips:flash", Value = "512K" } }, AdditionalSourceFiles = new[] { "$$SYS:BSP_ROOT$$/CHIP1/startup_a.c" }, CompilationFlags = new ToolFlags { PreprocessorMacros = new[] { "CHIP1A" }, LinkerScript = "$$SYS:BSP_ROOT$$/CHIP1/a.ld" } } },
                Frameworks = new[] { new EmbeddedFramework { ID = "com.x.hal", AdditionalHeaderFiles = new[] { "$$SYS:BSP_ROOT$$/hal/hal.h" }, ConfigurableProperties = new PropertyList { PropertyGroups = { new PropertyGroup { UniqueID = "com.x.hal.", Properties = { new PropertyEntry.Boolean { UniqueID = "assert", DefaultValue = true, ValueForTrue = "1" } } } } } } },
            };
            XmlTools.SaveObject(bsp, Path.Combine(dir, "BSP.xml"), PropertyEntry.EntryTypes);
            // An existing BSP.cmake with one marker line, so any overwrite of it is visible.
            File.WriteAllText(Path.Combine(dir, "BSP.cmake"), "# shipped");

            BspFileProcessor.UpdateBspFiles(null, dir, false);
            Assert.Equal("# shipped", File.ReadAllText(Path.Combine(dir, "BSP.cmake")));
            Assert.False(BspFileProcessor.f(dir, null));

            // With force, BSP.cmake is rewritten from BSP.xml.
            BspFileProcessor.UpdateBspFiles(null, dir, true);
            Assert.True(BspFileProcessor.f(dir, null));
            // The MCU block sets BSP_MCU_FAMILY, and the family block tests it, so the family
            // block has to follow the MCU block. The linker script is wrapped in if(NOT DEFINED),
            // so a project's own script wins. COMMONFLAGS is appended with a leading space so it
            // joins any flags already present.
            string expected = string.Join(Environment.NewLine,
                "if(\"${BSP_MCU}\" STREQUAL \"CHIP1A\")",
                "\tset(BSP_MCU_FAMILY \"CHIP1\")",
                "\tset(BSP_CONFIGURATION_com.x.chips__flash \"512K\")",
                "\tlist(APPEND BSP_SOURCES \"${BSP_ROOT}/CHIP1/startup_a.c\")",
                "\tlist(APPEND BSP_PREPROCESSOR_MACROS \"CHIP1A\")",
                "\tif(NOT DEFINED BSP_LINKER_SCRIPT)",
                "\t\tset(BSP_LINKER_SCRIPT \"${BSP_ROOT}/CHIP1/a.ld\")",
                "\tendif()",
                "endif()",
                "if(\"${BSP_MCU_FAMILY}\" STREQUAL \"CHIP1\")",
                "\tlist(APPEND BSP_INCLUDE_DIRECTORIES \"${BSP_ROOT}/CHIP1/inc\")",
                "\tstring(APPEND BSP_COMMON_FLAGS \" -mcpu=cortex-m4\")",
                "endif()");
            string rules = File.ReadAllText(Path.Combine(dir, "BSP.cmake"));
            Assert.Contains(expected, rules);
            // The boolean default true is written as its ValueForTrue, "1". The group ID ends with
            // a dot, so the name stays com.x.hal.assert with no underscores.
            Assert.Contains("\t\tset(BSP_CONFIGURATION_com.x.hal.assert \"1\")", rules);
            // This framework lists only header files and is written as an INTERFACE library,
            // unlike the STATIC library of the framework test above, which has source files.
            Assert.Contains("\tadd_library(com.x.hal INTERFACE)" + Environment.NewLine + "\ttarget_sources(com.x.hal INTERFACE ${com.x.hal_SOURCES})", rules);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
