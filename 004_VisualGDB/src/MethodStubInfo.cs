/// <summary>
/// What the engine reports for building a constructor stub at a line
/// (ProjectCodeSense.BuildMethodStub): the declaration of the constructed class and the members
/// that its initializer list can set.
/// </summary>
public class MethodStubInfo
{
	public DeclarationInfo Declaration;
	public DeclarationInfo.MemberInfo[] Members;
}
