/*
 * Bundles a documentation URL with long and short labels for showing it.
 */
namespace CppProjectEngine.Interfaces
{
  public struct DocumentationSummary
	{
		public string URL, LongLabel, ShortLabel;
	}
}
