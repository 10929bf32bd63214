using System;

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// Identifies a tracepoint across sessions and trace files: the tracepoint source (provider)
	/// that made it, the module it belongs to (its qualifier), and its ID within the source.
	/// </summary>
	public struct PersistentTracepointLocation : IEquatable<PersistentTracepointLocation>
	{
		public string SourceID;
		public string Qualifier;
		public string LocationID;

		public PersistentTracepointLocation(string sourceID, string qualifier, string locationID)
		{
			SourceID = sourceID;
			Qualifier = qualifier;
			LocationID = locationID;
		}

		/// <summary>
		/// False for the default (empty) location, which stands for a tracepoint that no longer
		/// exists.
		/// </summary>
		public bool IsValid => SourceID != null && LocationID != null;

		public bool Equals(PersistentTracepointLocation other)
		{
			return SourceID == other.SourceID && Qualifier == other.Qualifier && LocationID == other.LocationID;
		}

		public override bool Equals(object obj)
		{
			return obj is PersistentTracepointLocation other && Equals(other);
		}

		public override int GetHashCode()
		{
			return ((SourceID?.GetHashCode() ?? 0) * 397 ^ (Qualifier?.GetHashCode() ?? 0)) * 397 ^ (LocationID?.GetHashCode() ?? 0);
		}

		public static bool operator ==(PersistentTracepointLocation left, PersistentTracepointLocation right) => left.Equals(right);
		public static bool operator !=(PersistentTracepointLocation left, PersistentTracepointLocation right) => !left.Equals(right);

		public override string ToString()
		{
			return Qualifier == null ? string.Format("{0}:{1}", SourceID, LocationID) : string.Format("{0}:{1}!{2}", SourceID, Qualifier, LocationID);
		}
	}
}
