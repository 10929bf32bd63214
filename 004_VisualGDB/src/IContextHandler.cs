/*
 * Declares a context source that can also process a context value.
 */
using System.Windows.Forms;

public interface IContextHandler<TContext> : IContextSource<TContext>
{
    void Process(TContext context);
}
