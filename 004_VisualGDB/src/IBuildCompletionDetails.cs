using System.Collections.Generic;

/// <summary>
/// What the IDE knows about a finished build besides its outcome: the messages of its error list,
/// which the build log takes in when the session completes.
/// </summary>
public interface IBuildCompletionDetails
{
	IEnumerable<BuildMessage> TaskItems { get; }
}
