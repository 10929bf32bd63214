using ZalmeZa.Building;

/// <summary>
/// One message of a build log as the message list shows it: the parsed message (shared with the
/// log line that produced it), the project whose build printed it and the target being built.
/// </summary>
public class ItemInfo
{
	public readonly AttachableBuildMessage AttachableMessage;
	public readonly MsBuildLogProjectDeclarationEntry.ProjectScope ProjectScope;
	public readonly string TargetName;

	public ItemInfo(AttachableBuildMessage message, MsBuildLogProjectDeclarationEntry.ProjectScope projectScope, string targetName)
	{
		AttachableMessage = message;
		ProjectScope = projectScope;
		TargetName = targetName;
	}

	public BuildMessage Record => AttachableMessage.Message;
}
