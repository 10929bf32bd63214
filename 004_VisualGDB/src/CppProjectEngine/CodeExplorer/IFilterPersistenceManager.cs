/*
 * Stores and reports an on/off state for each filter, keyed by filter name.
 */
namespace CppProjectEngine.CodeExplorer
{
	public interface IFilterPersistenceManager
	{
		bool IsFilterEnabled(string filterName);
		void SetFilterEnabled(string filterName, bool enabled);
	}
}
