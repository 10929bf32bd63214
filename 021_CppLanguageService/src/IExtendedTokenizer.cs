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

public interface IExtendedTokenizer : ITokenizer
{
    /// <summary>
    /// Adds a start position and a saveTokens switch to TokenizeLine; value is still carried by
    /// ref.
    /// </summary>
    IEnumerable<LexerToken> TokenizeLineEx(ILineContext lines, int startPosition, string text, ref int value, ISourceFile sourceFile, bool saveTokens);
}
