// Stand-in for the activation server (KeyFetchWindow.ControllerImpl): this build has no connection
// to it, and every activation request is refused (see the README's Stand-ins).
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace VisualGDB.WPF.Licensing
{
	/// <summary>
	/// Shows the progress of an activation request that has outlived its timeout, or its error,
	/// and closes once the reply is there.
	/// </summary>
	public partial class KeyFetchWindow : Window
	{
		readonly ControllerImpl _Controller;
		readonly DispatcherTimer _Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

		public KeyFetchWindow(ControllerImpl controller)
		{
			_Controller = controller;
			InitializeComponent();
			_Timer.Tick += (s, e) => UpdateState();
			Loaded += (s, e) =>
			{
				UpdateState();
				_Timer.Start();
			};
			Closed += (s, e) =>
			{
				_Timer.Stop();
				_Controller.Cancel();
			};
		}

		void UpdateState()
		{
			if (!_Controller.IsCompleted)
				return;
			_Timer.Stop();
			if (_Controller.Result != null)
			{
				DialogResult = true;
				return;
			}
			Progress.Visibility = Visibility.Collapsed;
			StatusText.Text = "Could not contact the activation server: " + (_Controller.Error?.Message ?? "no reply");
			CloseButton.Content = "_Close";
		}

		/// <summary>
		/// One activation request to the activation server. This build has no connection to that
		/// server (a stand-in that always refuses): the request ends at once with no reply and an
		/// error that says so, so no reply can register a licence or start a trial.
		/// </summary>
		public class ControllerImpl
		{
			readonly string _Host;
			volatile bool _Completed;

			public ControllerImpl(string domain, NameValueCollection fields, string algCookie, string type, byte[] input)
			{
				_Host = Uri.TryCreate(domain, UriKind.Absolute, out var uri) ? uri.Host : domain;
			}

			/// <summary>
			/// The reply; always null here.
			/// </summary>
			public byte[] Result { get; private set; }

			/// <summary>
			/// The features that a reply checked out; none without a reply.
			/// </summary>
			public string CheckoutFeatures { get; private set; }

			public Exception Error { get; private set; }

			public bool IsCompleted => _Completed;

			public Thread StartFetchingThread()
			{
				var thread = new Thread(Fetch) { IsBackground = true, Name = "Activation request" };
				thread.Start();
				return thread;
			}

			void Fetch()
			{
				Error = new Exception("Product activation is not available in this build; " + _Host + " is not contacted.");
				_Completed = true;
			}

			public void Cancel()
			{
			}
		}
	}
}
