/*
 * A project file path kept in both macro-expanded and raw form, with an optional object file path.
 */
namespace VSVersionAdapter
{
	public struct FlexibleFileReference
	{
		public string ExpandedFullPath;
		public string UnexpandedForm;
		public string ObjectFilePath;

		public FlexibleFileReference(string onlyPath)
		{
			ExpandedFullPath = UnexpandedForm = onlyPath;
			ObjectFilePath = null;
		}

		public FlexibleFileReference(string expandedFN, string unexpandedFN)
		{
			ExpandedFullPath = expandedFN;
			UnexpandedForm = unexpandedFN;
			ObjectFilePath = null;
		}

		public bool HasVariables => UnexpandedForm?.Contains("$") ?? false;

		/// <summary>
		/// Returns the raw form with forward slashes turned into backslashes when it contains '$',
		/// and null otherwise. For example, "$(Dir)/a.c" gives "$(Dir)\a.c".
		/// </summary>
		public string UnexpandedFormIfRelevant => HasVariables ? UnexpandedForm.Replace('/', '\\') : null;
		public override string ToString()
		{
			return ExpandedFullPath;
		}
	}
}
