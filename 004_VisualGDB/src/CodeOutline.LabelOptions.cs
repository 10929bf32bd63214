public partial class CodeOutline
{
	/// <summary>
	/// Which parts of a symbol an outline label shows besides its name.
	/// </summary>
	public struct LabelOptions
	{
		public bool IncludeType;
		public bool IncludeArguments;
		public bool IncludeScope;
	}
}
