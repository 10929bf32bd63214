/// <summary>
/// Handles a file that a synchronization failed to copy. The warning is reported in any case;
/// returning false stops the synchronization with the error.
/// </summary>
public interface ISyncFailureHandler
{
	bool HandleFailure(SyncWarning warning);
}
