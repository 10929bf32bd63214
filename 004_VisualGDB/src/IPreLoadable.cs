/*
 * Declares a commit-scope factory that adds a parameterless BeforeLoad step with no result.
 */
using System.Windows;
using System.Windows.Controls;

public interface IPreLoadable : ICommitScopeFactory
{
	void BeforeLoad();
}
