using System;

/// <summary>
/// SysrootInfo.xml in a sysroot that was copied from a Linux machine: when it was last brought up
/// to date and from which host.
/// </summary>
[Serializable]
public class SysrootInfo
{
	public DateTime UpdateTime;
	public string HostNameOfOrigin;
}
