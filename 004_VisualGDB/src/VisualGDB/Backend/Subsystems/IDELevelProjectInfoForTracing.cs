/*
 * Debugging project info extended with the parameters used for embedded tracing.
 */
namespace VisualGDB.Backend.Subsystems
{
	public class IDELevelProjectInfoForTracing : IDELevelProjectInfoForDebugging
	{
		public EmbeddedTracingParameters Parameters;
	}
}
