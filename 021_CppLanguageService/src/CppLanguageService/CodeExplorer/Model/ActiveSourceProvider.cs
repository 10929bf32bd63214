using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Tells the outline which code-sense document is active and when another one becomes active.
	/// </summary>
	public class ActiveSourceProvider
	{
		SourceFile _ActiveFile;

		public event EventHandler ActiveFileChanged;

		public SourceFile ActiveFile
		{
			get => _ActiveFile;
			set
			{
				if (_ActiveFile == value)
					return;
				_ActiveFile = value;
				ActiveFileChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
