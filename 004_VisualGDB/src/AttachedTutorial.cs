/// <summary>
/// A tutorial made from an AI session (AIEditSession.ExportTutorial): the folder that holds the
/// original contents of the session's files, and where its transcript is kept.
/// </summary>
public class AttachedTutorial
{
	public string RootPath;
	public GitLFSFileReference TranscriptLocation;
}
