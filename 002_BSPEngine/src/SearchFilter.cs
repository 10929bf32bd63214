/*
 * Predicate delegate testing an arbitrary object against a filter string.
 */
namespace BSPEngine
{
    public delegate bool SearchFilter(object arg, string filter);
}
