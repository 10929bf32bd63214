using System;
using System.Windows;
using System.Windows.Threading;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Shown while a caller on a UI thread waits for the package to finish initializing. The dialog
	/// keeps pumping messages, so the initialization that runs on this thread can go on meanwhile. It
	/// closes once the condition holds or when the user cancels it.
	/// </summary>
	public class PackageWaitWindow : Window
	{
		readonly ConditionWaitContext _Context;
		readonly DispatcherTimer _Timer;

		PackageWaitWindow(Func<bool> isCompleted)
		{
			Title = "Please wait";
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			_Context = new ConditionWaitContext { IsCompleted = isCompleted, Title = Title, Text = "Waiting for the package to finish loading..." };
			_Context.Start();
			Content = new SimpleWaitControl { Context = _Context, MinWidth = 350 };

			_Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_Context.ConditionCheckInterval) };
			_Timer.Tick += (s, e) =>
			{
				// The control sets WaitConditionMet on completion and on cancel alike.
				if (_Context.WaitConditionMet.WaitOne(0) || _Context.IsDone)
					Close();
			};
			Closed += (s, e) => _Timer.Stop();
		}

		/// <summary>
		/// Returns at once when the condition already holds; otherwise shows the window until it
		/// holds or the user cancels.
		/// </summary>
		public static void Show(Func<bool> isCompleted)
		{
			if (isCompleted())
				return;

			var window = new PackageWaitWindow(isCompleted);
			window._Timer.Start();
			window.ShowDialog();
		}
	}
}
