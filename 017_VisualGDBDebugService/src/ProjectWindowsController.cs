/*
 * Binds a VC project configuration to a ProjectConfigurationProvider for the plugin interface. The
 * binding keeps a configuration context and the provider's version as captured at construction. It
 * looks up the matching project configuration by platform-qualified name when none is cached or
 * when the provider's version differs. Sysroot lookup, IntelliSense directories and removal all
 * act on that configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Interfaces.Plugins;

internal partial class ProjectWindowsController : ProjectContextBase, IDisposable
{
  private class VcConfigurationBinding : IConfigurationBinding
  {
    private int _configurationsVersion;
    private IVCConfiguration _activeConfiguration;
    private ProjectConfigurationProvider _provider;

    public VcConfigurationBinding(ProjectConfigurationProvider provider, VCConfiguration projectContext, IVCConfiguration configuration = null)
    {
      _provider = provider;
      _activeConfiguration = configuration;
      _configurationsVersion = provider.ConfigurationsVersion;
      ProjectContext = projectContext;
    }

    /// <summary>
    /// Starts from the provider's current configuration with nothing cached, so the first access
    /// performs the lookup.
    /// </summary>
    public VcConfigurationBinding(ProjectConfigurationProvider provider)
      : this(provider, provider.CurrentConfiguration, null)
    {
    }

    public IVCConfiguration ActiveConfiguration
    {
      get
      {
        // First throws if no configuration matches. For example, with version 3 captured and the
        // provider now at 4, the configuration is looked up again.
        if (_activeConfiguration == null || _configurationsVersion != _provider.ConfigurationsVersion)
          _activeConfiguration = ((IEnumerable<IVCConfiguration>)_provider.Project.Configurations).First(MatchesProjectContext);
        return _activeConfiguration;
      }
    }

    public string SysrootSetting
    {
      get { return ActiveConfiguration.GetCustomPropertyValue("LinuxGeneral", "ExplicitSysroot", true); }
    }

    public VCConfiguration ProjectContext { get; private set; }

    public IConfigurationSource ConfigurationSource
    {
      get { return _provider; }
    }

    public IExtraItems ExtraItems
    {
      get { return null; }
    }

    public string[] GetIntelliSenseDirectories()
    {
      // Runs the design-time target and normalizes the relative path of each output item.
      return ActiveConfiguration.BuildDesignTimeTargets(new[] { "GetAnnotatedIntelliSenseDirectories" })
        .GetTargetOutput("GetAnnotatedIntelliSenseDirectories")
        .Items
        .Select(item => PathHelpers.NormalizePath(item.RelativePath))
        .ToArray();
    }

    public void RemoveConfiguration()
    {
      ActiveConfiguration.Remove();
    }

    private bool MatchesProjectContext(IVCConfiguration configuration)
    {
      return configuration.NameIncludingPlatform == ProjectContext.GetNameIncludingPlatform();
    }
  }
}
