/*
 * Tells a process's two output streams apart: standard output or standard error.
 */
namespace VisualGDBExtensibility
{
	public enum StandardStreamType
	{
		StandardOutput,
		StandardError,
	}
}
