/// <summary>
/// What the engine reports for building a field from an expression
/// (ProjectCodeSense.BuildStubWithOffsets): the declaration to generate, the scopes it goes into,
/// and whether it is static or defined.
/// </summary>
public class FieldStubInfo
{
	public DeclarationInfo Declaration;
	public DeclarationInfo.ParameterInfo2[] Parameters;
	public DeclarationInfo.DeclarationFlags Flags;
}
