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

public interface ITokenizer
{
    /// <summary>
    /// value is passed by ref, so an implementation can hand state from one line to the next call.
    /// </summary>
    IEnumerable<LexerToken> TokenizeLine(ILineContext lines, string text, ref int value, ISourceFile sourceFile);
}
