/*
 * Extends the project service host with a query on whether to load outline braces.
 */
namespace CppProjectEngine.Interfaces
{
	public interface ICppProjectServiceHost2 : ICppProjectServiceHost, ICppProjectServiceHostBase
	{
		bool ShouldLoadOutlineBraces();
	}
}
