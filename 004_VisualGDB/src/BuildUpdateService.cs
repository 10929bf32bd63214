/*
 * Picks a settings handler from the CMake project-mode settings, trying the NRF Connect extension
 * before the Pico SDK one, and returns null when the build is not CMake or neither extension
 * applies.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Legacy;
using Dravidor;
using VisualGDB;
using VisualGDBExpressions;

#region ProjectExtensionFactory

internal static class ProjectExtensionFactory
{
    public static IToolFrameworkSettings CreateSettingsHandler(IToolFramework framework, VisualGDBProjectSettings2 settings, IProjectHost host)
    {
        var dts = (settings.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings;
        var nrf = dts?.NRFConnectExtension;
        if (nrf != null)
            return new NRFConnectCMakeProject(framework, settings, nrf);

        // Checked only after NRF Connect, so that extension takes precedence when both are set.
        var pico = dts?.EffectiveExtension as VisualGDB.Integration.RaspberryPi.Subsystems.PicoSDKSettingsExtension;
        if (pico != null)
            return new PicoSDKProjectSubsystem(framework, settings, pico, host);

        return null;
    }
}

#endregion
