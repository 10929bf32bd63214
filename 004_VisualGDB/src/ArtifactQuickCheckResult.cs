/// <summary>
/// What the up-to-date check of a built file of a Vitis workspace found
/// (XilinxSubsystemController.IsArtifactUpToDate).
/// </summary>
internal enum ArtifactQuickCheckResult
{
	UpToDate,
	/// <summary>
	/// Files were added to or removed from what it is made of since the last build: the
	/// generated makefiles must be made again before it is rebuilt.
	/// </summary>
	FileSetChanged,
	/// <summary>
	/// It is missing, or older than one of its files or than the settings.
	/// </summary>
	Outdated,
}
