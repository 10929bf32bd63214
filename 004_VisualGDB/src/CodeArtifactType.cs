/// <summary>
/// The kind of code artifact a Code Explorer file state belongs to; stored in NodeFlags.dat as its
/// integer value beside the file name (GlobalSymbolPersistence).
/// </summary>
public enum CodeArtifactType
{
}
