using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// A package menu command whose id is a member of one of the command-id enums: the enum's GUID is
/// the command set and the member's value the id. When ContextGuid names a UI context, the command shows
/// only while that context is active (MenuCommandManager sets IsEnabled as the context changes).
/// </summary>
internal abstract class CommandBase2 : OleMenuCommand, ContextBinding
{
	public readonly Guid ContextGuid;
	private bool m_ContextActive = true;

	protected CommandBase2(Enum id, string contextGuid)
		: base(OnInvoke, null, OnBeforeQueryStatus, new CommandID(id.GetType().GUID, Convert.ToInt32(id)))
	{
		ContextGuid = string.IsNullOrEmpty(contextGuid) ? Guid.Empty : new Guid(contextGuid);
	}

	public bool IsEnabled
	{
		get { return m_ContextActive; }
		set { m_ContextActive = value; }
	}

	/// <summary>
	/// Called before the menu shows the command; the result of UpdateState decides whether it
	/// appears.
	/// </summary>
	protected abstract bool UpdateState();

	protected abstract void Invoke();

	private static void OnBeforeQueryStatus(object sender, EventArgs e)
	{
		var command = (CommandBase2)sender;
		command.Visible = command.m_ContextActive && command.UpdateState();
	}

	private static void OnInvoke(object sender, EventArgs e)
	{
		try
		{
			((CommandBase2)sender).Invoke();
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
		}
	}
}
