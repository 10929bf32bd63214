using System.Collections.Generic;
using System.Linq;
using BSPEngine;

/// <summary>
/// The external configurators that the host can run (AppHost.ActionRunner.ExternalConfigurators):
/// the importer plug-ins that can regenerate the projects they made, found by the ID that a BSP
/// made by one names (its CONFIGURATOR_ID). The plug-ins are loaded once, when first asked for.
/// </summary>
public class ExternalConfiguratorRegistry
{
	List<IReconfigurableProjectImporter> _Importers;

	/// <summary>
	/// The configurator with this ID; null when no plug-in has it.
	/// </summary>
	public ExternalConfigurator Find(string configuratorID)
	{
		if (_Importers == null)
			_Importers = AppHost.FrameworkCatalog.LoadExternalImporters().OfType<IReconfigurableProjectImporter>().ToList();
		var importer = _Importers.FirstOrDefault(i => i.UniqueID == configuratorID);
		return importer == null ? null : new ExternalConfigurator(importer);
	}
}
