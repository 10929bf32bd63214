namespace ZalmeZa.REST
{
	/// <summary>
	/// One release of a GitHub repository as the releases API lists it (the fields keep the
	/// JSON names).
	/// </summary>
	public class GithubRelease
	{
		public string tag_name;
		public bool prerelease;
		public bool draft;
		public Asset[] assets;

		/// <summary>
		/// Neither a pre-release nor a draft.
		/// </summary>
		public bool IsStable => !prerelease && !draft;

		public class Asset
		{
			public string name;
			public string browser_download_url;
		}
	}
}
