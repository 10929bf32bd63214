/*
 * Four build message view values, Plain through ByMessage, numbered 0 to 3.
 */
namespace GardaTec.Build
{
	public enum BuildMessageViewKind
	{
		Plain,
		Smart,
		ByFile,
		ByMessage
	}
}
