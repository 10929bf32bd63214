/*
 * Shows a modal progress window with named stages while a caller-supplied action runs on a
 * separate STA thread and reports progress through a shared context. The worker thread posts
 * closing and exception handling back to the UI thread through AppHost.BeginInvoke. Once the
 * dialog returns, RunAction rethrows a cancellation or any exception that was kept, and otherwise
 * returns the action's result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB.Add_In.Tool_Windows.WPF;
using Forms = System.Windows.Forms;
using VisualGDB.Add_In;
using System.Windows.Forms.Integration;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ItemizedProgressWindow.xaml
	/// </summary>
	public partial class ItemizedProgressWindow : Window
	{
		public ItemizedProgressWindow()
		{
			InitializeComponent();
			Progress.ExpandedOrCollapsed += ItemizedProgressControl_ExpandedOrCollapsed;
			Title = "VisualGDB";
			Loaded += ItemizedProgressWindow_Loaded;
		}

		void ItemizedProgressWindow_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Picks the monitor containing the window's top-left corner, so the size limits
				// follow the screen the window opened on.
				var screen = Forms.Screen.FromPoint(new System.Drawing.Point((int)Left, (int)Top));
				// Caps width at two thirds of the working area, e.g. 1920 pixels gives 1280; any
				// failure leaves the limits unset.
				MaxWidth = screen.WorkingArea.Width * 2 / 3;
				MaxHeight = screen.WorkingArea.Height;
			}
			catch { }
		}

		public static T RunAction<T>(ItemizedAction<T> action, string title, string caption, ErrorHandler exceptionHandler, int noFormTimeout, params string[] stages)
		{
			using (DockedProgressPresenterModel.DynamicItemizedProgressContext ctx = new DockedProgressPresenterModel.DynamicItemizedProgressContext(new PortableCrossThreadInvoker(), caption, stages))
			{
				ItemizedProgressWindow frm = new ItemizedProgressWindow() { DataContext = ctx };
				T result = default(T);
				Exception interceptedException=null;
				Thread th = new Thread(() =>
					{
						try
						{
							result = action(ctx);
							AppHost.BeginInvoke(new Action(() =>
								{
									if(frm.IsVisible)
										frm.Close();
								}), DispatchPriority.Normal);
						}
						catch (Exception ex)
						{
							ctx.OnExceptionCaught(ex);
							AppHost.BeginInvoke(new Action(() =>
								{
									interceptedException = ex;
									// Cancellation defaults to not rethrowing, so the window
									// closes quietly unless the handler changes the flag.
									bool rethrowException = ex is OperationCanceledException ? false : true;
									if (exceptionHandler != null)
									{
										try
										{
											exceptionHandler(ex, ref rethrowException);
											// When the handler returns normally the exception is
											// dropped, and the flag then only decides whether the
											// window is closed here.
											interceptedException=null;
										}
										catch(Exception ex2)
										{
											interceptedException = ex2;
										}
									}
									if (!rethrowException && frm.IsVisible)
										frm.Close();
								}), DispatchPriority.Normal);
						}
					});
				th.SetApartmentState(ApartmentState.STA);
				th.Start();
				AppHost.ShowDialog(frm);
				// Abort takes precedence over both the kept exception and the result.
				if (ctx.IsAborted) throw new OperationCanceledException();
				if(interceptedException!=null)
					throw interceptedException;
				return result;
			}
		}

		private void ItemizedProgressControl_ExpandedOrCollapsed(object sender, VisualGDB.Common_GUI.WPF.ItemizedProgressControl.ExpandedOrCollapsedEventArgs e)
		{
			// Manual sizing must be set first, or the later Height assignment would fight
			// automatic sizing.
			SizeToContent = SizeToContent.Manual;
			if (e.Expanded)
			{
				AppHost.BeginInvoke(new Action(() =>
					{
						Height = Progress.RecommendedHeight;
					}), DispatchPriority.Background); //A hack for some reason WPF renders regular control sizing
			}
			else
				AppHost.BeginInvoke(new Action(() =>
				{
					// On collapse, height returns to fitting the content.
					SizeToContent = SizeToContent.Height;
				}), DispatchPriority.Normal);
		}
	}
}
