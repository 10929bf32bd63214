/*
 * A top source bar whose data context can be read or replaced.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ITopSourceBar
	{
		object DataContext { get; set; }
	}
}
