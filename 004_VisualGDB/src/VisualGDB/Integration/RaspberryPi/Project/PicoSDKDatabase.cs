using VisualGDB.Integration.RaspberryPi.Tools;

namespace VisualGDB.Integration.RaspberryPi.Project
{
	/// <summary>
	/// The Pico SDK checkouts recorded in PicoSDKs.xml under the SDK base directory: which SDK each
	/// one is, and where it is when not in the reference's default folder.
	/// </summary>
	public class PicoSDKDatabase
	{
		public SDKCheckout[] Checkouts = new SDKCheckout[0];

		/// <summary>
		/// Two entries are equal when they name the same SDK at the same location, so that
		/// recording a checkout again does not add it twice.
		/// </summary>
		public class SDKCheckout
		{
			public PicoSDKReference Reference;
			/// <summary>
			/// Relative to the SDK base directory, or absolute; null for the reference's default
			/// folder.
			/// </summary>
			public string Location;

			public override bool Equals(object obj) => obj is SDKCheckout other && Reference.Equals(other.Reference) && Location == other.Location;

			public override int GetHashCode() => Reference.GetHashCode() ^ (Location?.GetHashCode() ?? 0);
		}
	}
}
