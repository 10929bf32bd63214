/// <summary>
/// How a remote shell sets environment variables: Default is the POSIX form (NAME=value before a
/// command, "export NAME=value" on its own), CShell the csh/tcsh form ("env NAME=value" before a
/// command, "setenv NAME value" on its own).
/// </summary>
public enum EnvironmentVariables
{
	Default,
	CShell,
}
