/*
 * Connects the raw terminal tool window using the project's settings, and lets callers pause that
 * connection. SuspendTerminalConnection disconnects only a window that is already loaded. It
 * returns a TerminalResumer, whose Dispose queues a reconnect, or null when nothing was
 * disconnected.
 */
using System;
using GardaTec.Terminal.LowLevel;
using ZalmeZa.Terminal.LowLevel;
using VisualGDB;
using VisualGDB.Add_In;

internal partial class DebuggerBridge
{
	public void ConnectTerminal(DeviceTerminalSettings settings, VisualGDBProjectSettings2 prj, string name, ConnectionMode mode)
	{
		var options = new TerminalConnectionOptions(settings, prj, name, mode);
		commandSet.rawTerminalWindow.SafelyExecute(new Action<ToolWindowBinding<LowLevelTerminalToolControl.ModelImpl>>(p =>
		{
			p.Model?.Initialize(options);
		}), ToolWindowActivationMode.ActivateIfNotVisible);
	}

	public IDisposable SuspendTerminalConnection(string reason)
	{
		bool disconnected = false;
		commandSet.rawTerminalWindow.ExecuteIfLoaded(new Action<ToolWindowBinding<LowLevelTerminalToolControl.ModelImpl>>(p => disconnected = (p.Model.InnerController?.Disconnect(reason) ?? false)));
		// Null means no reconnect is pending. A using block on the result still works, because
		// using skips null.
		return (!disconnected) ? null : new TerminalResumer(commandSet);
	}

	class TerminalResumer : IDisposable
	{
		IdeCommandSet h;

		public TerminalResumer(IdeCommandSet h)
		{
			this.h = h;
		}

		public void Dispose()
		{
			ExtensionHost.EvaluateLater(new Action(Resume));
		}

		/// <summary>
		/// Shows the window with the Reconnect reason and asks its controller to reconnect.
		/// </summary>
		private void Resume()
		{
			h.rawTerminalWindow.Show(RawTerminalActivationReason.Reconnect, new Action<ToolWindowBinding<LowLevelTerminalToolControl.ModelImpl>>(a => a.Model.InnerController.Reconnect(true, 0)));
		}
	}
}
