/// <summary>
/// The editor command behind a go-to request (TokenConversions.ToCommandKind); None for every other
/// command.
/// </summary>
public enum CommandKind
{
    None = 0,
    GotoDeclaration = 1,
    GotoDefinition = 2,
    FindReferences = 3,
}
