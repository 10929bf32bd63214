/*
 * Declares a document slot that takes a language-service extensions provider through a write-only
 * property, and Verbose and Strict font flags that combine bitwise.
 */
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor;
using Dravidor.LanguageServices.Interfaces;

public interface DocumentServiceSlot : DocumentBase
{
    ILanguageServiceExtensions ServiceProvider { set; }
}

[Flags]
public enum FontFlags
{
    None = 0,
    Verbose = 1,
    Strict = 2
}
