/*
 * A modal dialog that shows any IOKCancelContent above an OK/Cancel bar. Pressing OK calls the
 * content's Validate, and an exception there is reported instead of propagating. The non-generic
 * Run shows the content through a template and returns whether the dialog ended with true. The
 * generic Run wraps a typed controller in an adapter so that Finalize runs during validation, then
 * returns the captured result or throws on cancel.
 */
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.Controls.Basic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for GenericOKCancelWindow.xaml
    /// </summary>
    public partial class GenericOKCancelWindow : Window
	{
		public IOKCancelContent WindowContent { get; }

		public GenericOKCancelWindow(IOKCancelContent content, ControlTemplate contentTemplate, object renderedContent = null)
		{
			InitializeComponent();
			WindowContent = content;

			// A pre-rendered control is shown in preference to the content object.
			contentControl.Content = renderedContent ?? content;
			if (contentTemplate != null)
				contentControl.Template = contentTemplate;
			// DataContext is always the content object, so bindings reach it even when a separate
			// rendered control is displayed.
			contentControl.DataContext = content;
			Title = content.WindowTitle;
		}

		public static bool Run(
			IOKCancelContent content, 
			ControlTemplate contentTemplate, 
			double? maxWidth = null)
		{
			// The template is required here because the content object itself is displayed, with
			// no rendered control.
			if (contentTemplate == null)
				throw new ArgumentNullException(nameof(contentTemplate));

			var wnd = new GenericOKCancelWindow(content, contentTemplate);
			if (maxWidth != null)
				wnd.MaxWidth = maxWidth.Value;
			return wnd.ShowDialog() == true;
		}

		/// <summary>
		/// Bridges a typed controller to IOKCancelContent. Validate stores the result of Finalize,
		/// so Result stays at its default if Finalize throws.
		/// </summary>
		class ContentAdapter<ResultType> : IOKCancelContent
		{
			private ITypedOKCancelController<ResultType> _Controller;

			public ResultType Result { get; private set; }

			public ContentAdapter(ITypedOKCancelController<ResultType> controller)
			{
				_Controller = controller;
			}

			public string WindowTitle => _Controller.WindowTitle;

			public void Validate()
			{
				Result = _Controller.Finalize();
			}
		}

		public static ResultType Run<ResultType>(
			IOKCancelControl<ResultType> control,
			double? maxWidth = null,
			Action<Window> extraInitializer = null)
		{
			var adapter = new ContentAdapter<ResultType>(control.GetController());
			var wnd = new GenericOKCancelWindow(adapter, null, control.WPFControl);
			if (maxWidth != null)
				wnd.MaxWidth = maxWidth.Value;
			extraInitializer?.Invoke(wnd);
			// Any dialog result other than true, including closing through the title bar, is
			// turned into an OperationCanceledException.
			if (wnd.ShowDialog() != true)
				throw new OperationCanceledException();
			return adapter.Result;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				WindowContent.Validate();
			}
			catch (Exception ex)
			{
				// Failed validation marks the click's event args as cancelled and passes the error
				// to GUIService.
				e.Cancel = true;
				GUIService.ReportException(ex);
			}
		}
	}
}
