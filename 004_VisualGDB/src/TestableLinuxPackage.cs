/// <summary>
/// A package that a Linux machine needs for a job (a compiler, a debugger, a build tool): the
/// binary whose presence shows that it is installed, and the package that provides it.
/// </summary>
public class TestableLinuxPackage
{
	/// <summary>
	/// Identifies the package where settings name it.
	/// </summary>
	public string ID;
	public string UserFriendlyName;
	/// <summary>
	/// The name under which the distribution's package manager installs it.
	/// </summary>
	public string DefaultPackageName;
	public string BinaryToCheck;

	public override string ToString() => UserFriendlyName ?? DefaultPackageName;
}
