/*
 * One timestamped step of a package installation or removal, recording its directory, summary and
 * whether it is starting or completed.
 */
using System;

namespace VisualGDB.Backend.Packages
{
	public enum PackageInstallationPhase
	{
		Starting,
		Completed,
	}

	public struct TrackablePackageAction
	{
		public DateTime Timestamp;
		public TrackablePackageActionSummary Summary;
		public string Directory;
		public TrackablePackageActionType ActionType;
		public PackageInstallationPhase Phase;
	}

	public enum TrackablePackageActionType
	{
		Installation,
		Removal,
	}
}
