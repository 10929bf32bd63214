using GalleRio;
using System.Collections.Generic;
using EnvDTE;
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using CppProjectEngine.Interfaces;
using ZalmeZa.Editor.Bufferization.Stateless;
using ZalmeZa;
using Dravidor.LanguageServices.Interfaces;

public interface IParser
{
    /// <summary>
    /// forScopes selects a parser built for scope information instead of a full parse.
    /// </summary>
    ParseContext CreateParser(IParseSource request, bool forScopes);
}
