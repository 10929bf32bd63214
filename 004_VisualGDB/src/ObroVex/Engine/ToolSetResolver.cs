using System.Collections.Generic;

namespace ObroVex.Engine
{
	/// <summary>
	/// Finds the tools of a tool set that the model's tool calls name.
	/// </summary>
	public static class ToolSetResolver
	{
		/// <summary>
		/// One request per call that names a tool of the set, in the order of the calls; a call of
		/// a tool that the set does not have gets no request, so its reply stays empty.
		/// </summary>
		public static IContextSource<TContext>[] Resolve<TContext>(IContextSource2<TContext> toolSet, ComponentContext[] calls)
		{
			var result = new List<IContextSource<TContext>>();
			foreach (var call in calls ?? new ComponentContext[0])
			{
				var request = call == null ? null : toolSet.CreateContext(call);
				if (request != null)
					result.Add(request);
			}
			return result.ToArray();
		}
	}
}
