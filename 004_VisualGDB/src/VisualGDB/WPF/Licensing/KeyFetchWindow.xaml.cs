using System;
using System.Collections.Specialized;
using System.Net;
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
		/// One activation request: the URL, whose {0} and {1} take the seat ID (algCookie) and the
		/// key ID (type), is posted the form fields, or else the input bytes; the reply bytes are the
		/// result.
		/// </summary>
		public class ControllerImpl
		{
			readonly string _Url;
			readonly NameValueCollection _Fields;
			readonly byte[] _Input;
			WebClient _Client;
			volatile bool _Completed;

			public ControllerImpl(string domain, NameValueCollection fields, string algCookie, string type, byte[] input)
			{
				_Url = string.Format(domain, algCookie, type);
				_Fields = fields;
				_Input = input;
			}

			/// <summary>
			/// The reply; null while none has arrived or when the request failed.
			/// </summary>
			public byte[] Result { get; private set; }

			/// <summary>
			/// The features that the server checked out with the reply (its CheckoutFeatures header).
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
				try
				{
					using (var client = AppHost.CreateWebClient())
					{
						_Client = client;
						byte[] reply = _Fields != null ? client.UploadValues(_Url, _Fields) : client.UploadData(_Url, _Input ?? new byte[0]);
						CheckoutFeatures = client.ResponseHeaders?["CheckoutFeatures"];
						Result = reply;
					}
				}
				catch (Exception ex)
				{
					Error = ex;
				}
				finally
				{
					_Completed = true;
				}
			}

			public void Cancel()
			{
				try
				{
					_Client?.CancelAsync();
				}
				catch
				{
				}
			}
		}
	}
}
