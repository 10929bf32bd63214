using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// What a host adds to the embedded debug subsystem (ProjectWizardComponent.Current): the property
/// pages of its analysis tools, which an embedded project gets with the real-time watch edition,
/// and debug methods that it brings for a device beyond those of the installed debug packages.
/// The command-line program and the GUI host outside the IDE add neither; the IDE's
/// (IdeEmbeddedDebugExtensions) adds the software tracing page (EmbeddedTracingPropertyPage).
/// </summary>
public class EmbeddedDebugExtensions
{
	internal virtual void AddPropertyPages(PropertyPageList pages)
	{
	}

	/// <summary>
	/// Adds the host's own methods for the device to the list.
	/// </summary>
	internal virtual void GetDebugMethodsForMCU(LoadedBSP.ConfiguredMCU mcu, List<LoadedBSP.LoadedDebugMethod> methods)
	{
	}
}
