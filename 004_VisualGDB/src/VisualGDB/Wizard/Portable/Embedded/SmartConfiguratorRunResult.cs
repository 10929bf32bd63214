/*
 * Outcome of a configurator run: framework flag, final directory, translator.
 */
namespace VisualGDB.Wizard.Portable.Embedded
{
	public struct SmartConfiguratorRunResult
	{
		public bool UsingEmbeddedFrameworkWithSmartConfigurator;
		public string FinalDirectory;
        public BspEngine Translator;
	}
}
