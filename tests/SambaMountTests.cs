using System;
using Xunit;

/// <summary>
/// The mount.cifs command line that the shared-folder dialog's Mount button has SambaShareManager
/// run on the Linux machine.
/// </summary>
public class SambaMountTests
{
	[Fact]
	public void MountArgumentsNameTheShareTheDirectoryAndTheUser()
	{
		string args = SambaShareManager.BuildMountArguments("pc", "src", "/mnt/src dir", "me", "pw");
		Assert.Equal("'//pc/src' '/mnt/src dir' -o 'user=me,pass=pw,noperm'", args);
		// The retry after a failed mount asks for SMB 2.0.
		Assert.EndsWith(",noperm,vers=2.0'", SambaShareManager.BuildMountArguments("pc", "src", "/mnt/src", "me", "pw", true));
	}

	[Fact]
	public void AMissingServerIsThisComputerAndAMissingShareFolderOrUserGivesNoCommand()
	{
		Assert.StartsWith("'//" + Environment.MachineName + "/src'", SambaShareManager.BuildMountArguments(null, "src", "/mnt/src", "me", "pw"));
		Assert.Null(SambaShareManager.BuildMountArguments("pc", "", "/mnt/src", "me", "pw"));
		Assert.Null(SambaShareManager.BuildMountArguments("pc", "src", null, "me", "pw"));
		Assert.Null(SambaShareManager.BuildMountArguments("pc", "src", "/mnt/src", "", "pw"));
	}
}
