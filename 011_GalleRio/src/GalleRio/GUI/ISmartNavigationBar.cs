/*
 * Extends the base navigation bar with a target list, and with context made of the project path,
 * main source file, inclusion stack and timing report, plus a clang-format file. It adds events
 * for quick buttons, go-to-line requests and toggling code jump annotations.
 */
using System;
using System.Collections.Generic;

namespace GalleRio.GUI
{
	public delegate void GoToLineRequestedHandler(object sender, string file, int line, int col);

	public interface ISmartNavigationBar : IBaseNavigationBar
	{
		void SetTargetList(IEnumerable<ILeafItem> targetItems);
		void SetContext(string fullProjectPath, string mainSourceFile, CodeQuote[] inclusionStack, byte[] timingReport);
		void SetClangFormatFile(string clangFormatFile);

		event QuickButtonPressedHandler QuickButtonPressed;
		event GoToLineRequestedHandler GoToLineRequested;
		event Action ToggleCodeJumpsAnnotations;
	}
}
