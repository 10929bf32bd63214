/*
 * Callers ask which add contexts apply to a referring file, then pass one of them with the
 * directories to AddIncludeDirectories. The accessor can also try to create a remote file locator.
 */
using System.Collections.Generic;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IBuildSettingsAccesor
	{
		DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string referringFile);
		void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context);
		IRemoteFileLocator TryCreateRemoteFileLocator();
	}
}
