using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;
using ObroVex.Engine;

namespace ObroVex.GUI.DialogWindows
{
	/// <summary>
	/// Lets the user pick a prompt sent before (PromptViewModel.ShowPromptLookup): the prompts of
	/// this IDE's earlier runs, kept in the product's folder for the IDE, and the engine's recent
	/// ones. The picked prompt is kept first for the next time.
	/// </summary>
	public class PromptLookupDialog : Window
	{
		const string HistoryFileName = "AIPromptHistory.xml";
		const int MaxKeptPrompts = 100;

		readonly ListBox _Prompts = new ListBox { MinHeight = 200, MinWidth = 400 };

		PromptLookupDialog(PortableGUIService gui, string[] prompts)
		{
			Title = "Previous prompts";
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			_Prompts.ItemsSource = prompts;
			_Prompts.MouseDoubleClick += (s, e) => Accept();
			Content = FormDialogLayout.Build(_Prompts, (s, e) => Accept());
			gui?.Install(this);
		}

		void Accept()
		{
			if (_Prompts.SelectedItem != null)
				DialogResult = true;
		}

		/// <summary>
		/// The picked prompt, or null when the dialog was cancelled.
		/// </summary>
		public static string Run(PortableGUIService gui, PromptModel model, string productDirectory)
		{
			string historyFile = productDirectory == null ? null : Path.Combine(productDirectory, HistoryFileName);
			var history = LoadHistory(historyFile);
			var prompts = history.Concat(model?.RecentPrompts ?? new string[0]).Distinct().ToArray();

			var dialog = new PromptLookupDialog(gui, prompts);
			if (dialog.ShowDialog() != true)
				return null;

			var selected = (string)dialog._Prompts.SelectedItem;
			if (historyFile != null)
			{
				Directory.CreateDirectory(productDirectory);
				BSPEngine.XmlTools.SaveObject(new[] { selected }.Concat(history.Where(p => p != selected)).Take(MaxKeptPrompts).ToArray(), historyFile, new Type[0]);
			}
			return selected;
		}

		static string[] LoadHistory(string historyFile)
		{
			try
			{
				if (historyFile != null && File.Exists(historyFile))
					return BSPEngine.XmlTools.LoadObject<string[]>(historyFile) ?? new string[0];
			}
			catch (Exception ex)
			{
				PortableGUIService.LogException(ex, "failed to load the prompt history");
			}
			return new string[0];
		}
	}
}
