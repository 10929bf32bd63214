/*
 * Gives access to the code-sense compatible project held by a host.
 */
namespace CppProjectEngine.Interfaces
{
	public interface IClangCodeSenseCompatibleProjectHost
	{
		IClangCodeSenseCompatibleProject Project { get; }
	}
}
