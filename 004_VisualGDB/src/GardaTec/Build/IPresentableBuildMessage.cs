using ZalmeZa.Building;

namespace GardaTec.Build
{
	/// <summary>
	/// A row of the build message list: where it points, the message it came from, and the include
	/// chain and enclosing scopes that its popups list.
	/// </summary>
	public interface IPresentableBuildMessage
	{
		LogSource Location { get; }
		AttachableBuildMessage AttachableMessage { get; }
		LogSource[] InclusionStack { get; }
		BuildNote[] DisambiguationStack { get; }
	}
}
