/*
 * Exposes a document, a Refresh call, a position from Snapshot and a Changed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

public interface IDocumentSource
{
    ki3 Document { get; }
    void Refresh();
    CharPosition Snapshot();
    event ArgsEventHandler<IDocumentSource, gm2> Changed;
}
