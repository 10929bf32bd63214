/*
 * Hooks an ESP-IDF subsystem into the host. Any conversion request yields fresh default ESP-IDF
 * settings, each context gets a new CheckoutLocator, and settings resolution supplies one checkout
 * check.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDBExtensibility;
using System.Windows;

class ESPIDFProjectSubsystem : IProjectSubsystem, IConverterInfo, ISettingsResolver, ISubsystemProvider
{
    public string Name => "com.visualgdb.project.external.esp-idf";

    public Type[] SupportedTypes => new Type[] { typeof(ESPIDFProjectSubsystemSettings)};

    public Type ResultType => null;

    public object Convert(object sender)
    {
        // The sender is ignored.
        return new ESPIDFProjectSubsystemSettings();
    }

    public ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags buildContext)
    {
        return new CheckoutLocator(context, buildContext);
    }

    public IResolver2[] ResolveSettings(VisualGDB.VisualGDBProjectSettings2 settings)
    {
        return new IResolver2[]
        {
            new EspIdfCheckoutCheck()
        };
    }

    public bool AcceptsSettings(object whatToClone)
    {
        // Rejects every object.
        return false;
    }

    public bool IsEspIdfProject(VisualGDB.VisualGDBProjectSettings2 projectSettings)
    {
        // The null-conditional chain yields false when the build is not CMake or any nested
        // setting is missing. Only an ESPIDF checkout type returns true.
        if ((projectSettings.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings?.ESPIDFExtension?.IDFCheckout?.Type == VisualGDB.WPF.Embedded.IDFCheckoutDatabase.SDKType.ESPIDF)
            return true;
       
        return false;
    }
}
