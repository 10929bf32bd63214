/*
 * Build settings accessor that may produce a high-level tip for missing headers, given whether the
 * headers changed since the last call.
 */
using GalleRio.CppEngine;
namespace CppProjectEngine.Interfaces
{
	public interface IHighLevelHeaderDiscoveryTipProvider : IBuildSettingsAccesor
	{
		IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] missingHeaders, bool headersChangedSinceLastCall);
	}
}
