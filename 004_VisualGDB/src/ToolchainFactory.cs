/*
 * Maps a build type to a new build system: local Win32 gets a makefile system, remote Unix a
 * file-copying one.
 */
using Microsoft.Win32;
using System.Security;
using VisualGDBExpressions;
using BSPEngine;
using System.Dynamic;
using System.Diagnostics.Contracts;

public class ToolchainFactory
{
    public static IBuildSystem CreateToolchain(VisualGDBProjectHelpers.BuildType buildType)
    {
        switch (buildType)
        {
            case VisualGDBProjectHelpers.BuildType.LocalWin32:
                return new MakefileBuildSystem();
            case VisualGDBProjectHelpers.BuildType.RemoteUnix:
                return new FilesCopyBuildSystem();
        }

        // Any other build type yields null, so callers must check the result.
        return null;
    }
}
