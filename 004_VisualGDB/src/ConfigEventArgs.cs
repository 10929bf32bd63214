using System;

/// <summary>
/// One change of a project's configuration set: the configuration or platform name (a) and what
/// happened to it (b).
/// </summary>
public class ConfigEventArgs : EventArgs
{
	public string a;
	public CfgEventKind b;
}
