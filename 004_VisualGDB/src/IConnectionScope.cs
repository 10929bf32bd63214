/*
 * A disposable session host that exposes its session and can be closed.
 */
using System;
using GardaTec.Graphs.Backend;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IConnectionScope : ISessionHost, IDisposable
{
    IConfigurable Session { get; }
    void Close();
}
