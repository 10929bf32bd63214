/*
 * Empty base type for AI session requests, with only a parameterless constructor.
 */
namespace ObroVex.Session
{
	public class AIRequestBase
	{
		public AIRequestBase()
		{
		}
	}
}
