/*
 * Defines a factory contract that hands out disposable commit scopes.
 */
using System;

public interface ICommitScopeFactory
{
    IDisposable CreateCommitScope();
}
