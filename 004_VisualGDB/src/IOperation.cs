/*
 * Internal relay contract that combines several interfaces and adds notify and forward calls, each
 * taking a project context and a GdbSession2.
 */
using System;

internal interface ISessionRelay : t15, ISubsystem, INodeProcessor, IDisposable
{
    void Notify(ProjectContext context, GdbSession2 session);
    void Forward(ProjectContext context, GdbSession2 session);
}
