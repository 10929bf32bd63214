/*
 * Maps a script command line to an optional script type.
 */
namespace OpenOCDPackage
{
	public interface IOpenOCDScriptClassifier
	{
		OpenOCDCommandLine.ScriptType? ClassifyScript(string cmdLine);
	}
}
