/*
 * A disposable step that works on a list of property pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

internal interface INodeProcessor : IDisposable
{
    void Process(PropertyPageList pages);
}
