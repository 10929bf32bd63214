/*
 * Exception type that carries only a message string.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;

public class ToolException : Exception
{
	public ToolException(string msg) : base(msg) { }
}
