/// <summary>
/// The editor commands that the view filter hands to the language's source file
/// (ISourceFile.CanExecuteExpansion/ExecuteExpansion): adding the symbol under the caret to the
/// code map (the code-map command), opening the #include under the caret (OPENFILE), switching
/// between a header and its source, and renaming the symbol (RENAME).
/// </summary>
public enum ExpansionCommand
{
    AddToCodeMap = 0,
    OpenIncludeFile = 1,
    SwitchHeaderSource = 2,
    Rename = 3,
}
