/*
 * Exposes the configurable trace items together with a settable host for the configurator.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
    public interface ITraceItemConfigurator
    {
        ConfigurableTraceItemBase[] Items { get; }

        ITraceItemConfiguratorHost Host { get; set; }
    }
}
