/*
 * Defines a Raspberry Pi toolchain family. Its special entries start with those from the base
 * family, then add the first known Visual Studio toolchain, which is removed from the shared
 * toolchain array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using dravidor.VisualGDBEditor.CodeGeneration;
using dravidor.VisualGDBEditor.UI.AutoconfWizard;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

class RaspberryPiProvider : EmbeddedLinuxFamily
{
	public RaspberryPiProvider(IEmbeddedLinuxUIModel model, Engine engine)
		:base(model, engine)
	{
		IconIndex = ImageIndex.RaspberryPi;
	}

	protected override void CollectSpecialEntries(List<ToolchainConfigurationEntry> result, Engine toolchainManager, Dictionary<string, Engine.BSPInfo> bspCache, ref Engine.BasicToolchainInfo[] allToolchains)
	{
		base.CollectSpecialEntries(result, toolchainManager, bspCache, ref allToolchains);
		// Only the first match is used. With no match, the list and array stay as the base call
		// left them.
		var vs = allToolchains.FirstOrDefault(t => IEmbeddedLinuxUIModel.IsKnownVisualStudioToolchain(t));
		if(vs != null)
		{
			// The array is passed by reference, so the caller sees it without the toolchain just
			// added to the result.
			allToolchains = allToolchains.Where(t => t != vs).ToArray();
			result.Add(vs);
		}
	}
}
