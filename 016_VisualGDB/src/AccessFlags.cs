using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Read | Write is 3, both bits set.
/// </summary>
[Flags]
public enum AccessFlags
{
    None = 0,
    Read = 1,
    Write = 2,
}
