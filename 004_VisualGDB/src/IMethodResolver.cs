/*
 * Resolver component for methods; a quiet flag and an out error accompany each resolution.
 */
using BSPEngine;

public interface IMethodResolver : IResolverComponent
{
	MethodResolution ResolveMethod(IDebugMethodController controller, ResolveContext context, bool quiet, out string error);
}
