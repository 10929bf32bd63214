/*
 * A filter toggle whose visibility is read-only but whose enablement is settable.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ISimpleTypeBasedFilter
	{
		bool IsVisible { get; }
		bool IsEnabled { get; set; }
	}
}
