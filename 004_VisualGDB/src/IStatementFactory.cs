using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

/// <summary>
/// Only ComponentReference types can be statements; the factory turns text into a list typed by
/// both parameters.
/// </summary>
public interface IStatementFactory<_Statement, _NewStatementArgs> where _Statement : ComponentReference
{
    IStatementList<_Statement, _NewStatementArgs> CreateStatement(string text);
}
