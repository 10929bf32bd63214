/*
 * Displays an OperationStatusReporter's current status through a presenter object built by
 * ControllerImpl. The Reporter dependency property is handed to the controller, which follows the
 * reporter's Status changes. It counts each change in a generation number and announces Presenter
 * and ShowCancelButton as changed. Presenter is rebuilt lazily on the next read after a change.
 * CreateCustomStatusPresenter handlers get first chance to supply one before the built-in error
 * and progress presenters are used.
 */
using MeldeTia;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Status;
using System.Reflection;
using System;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.Controls.Status
{
	[Obfuscation(Exclude = true)]
	public partial class OperationStatusPresenter : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			object _Presenter;
			public event EventHandler<CreateCustomStatusPresenterEventArgs> CreateCustomStatusPresenter;
			public bool ShowNonDismissableStatus;

			public object Presenter
			{
				get
				{
					// The presenter is rebuilt only when the status generation differs from the
					// one it was built for, so handlers run at most once per status change and
					// only when Presenter is read. Both counters start at zero, so before any
					// status arrives the getter returns null without raising the event.
					var maintenanceStatus = _StatusGeneration;
					if (_PresenterGeneration != maintenanceStatus)
					{
						var args = new CreateCustomStatusPresenterEventArgs(_Status);
						CreateCustomStatusPresenter?.Invoke(this, args);
						if (args.CreatedPresenter != null)
							_Presenter = args.CreatedPresenter;
						else
						{
							if (_Status is OperationStatusReporter.StatusBase.Error err && err.Exception != null)
								_Presenter = new BasicStatusPresenter { Status = new BasicStatusMessage(err.Exception) };
							else if (_Status is OperationStatusReporter.StatusBase.Progress prog)
								_Presenter = new BasicStatusPresenter { Status = new BasicStatusMessage(prog.Message, double.IsNaN(prog.Value) ? -1 : prog.Value) };
							else
								_Presenter = null;
						}
						_PresenterGeneration = maintenanceStatus;
					}
					return _Presenter;
				}
			}

			public bool ShowCancelButton
			{
				get
				{
					// ShowNonDismissableStatus is a plain field, so changing it raises no
					// notification for this property.
					return (_Status?.ShowCancelButton == true) && !ShowNonDismissableStatus;
				}
			}

			OperationStatusReporter _Reporter;

			public void SetReporter(OperationStatusReporter reporter)
			{
				if (_Reporter != null)
					_Reporter.PropertyChanged -= Reporter_PropertyChanged;
				_Reporter = reporter;
				if (_Reporter != null)
					_Reporter.PropertyChanged += Reporter_PropertyChanged;
				// Simulates a Status change so the controller takes the new reporter's status, or
				// null when the reporter is cleared, and notifies bindings at once.
				Reporter_PropertyChanged(this, new PropertyChangedEventArgs(nameof(OperationStatusReporter.Status)));
			}

			int _StatusGeneration;
			int _PresenterGeneration;
			OperationStatusReporter.StatusBase _Status;

			private void Reporter_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(OperationStatusReporter.Status))
				{
					_Status = _Reporter?.Status;
					_StatusGeneration++;
					OnPropertyChanged(nameof(Presenter));
					OnPropertyChanged(nameof(ShowCancelButton));
				}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public bool ShowNonDismissableStatus { get => Controller.ShowNonDismissableStatus; set => Controller.ShowNonDismissableStatus = value; }
		public event EventHandler<CreateCustomStatusPresenterEventArgs> CreateCustomStatusPresenter
		{
			add { Controller.CreateCustomStatusPresenter += value; }
			remove { Controller.CreateCustomStatusPresenter -= value; }
		}
		public OperationStatusPresenter()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty ReporterProperty
			= DependencyProperty.Register("Reporter", typeof(OperationStatusReporter), typeof(OperationStatusPresenter),
			  new PropertyMetadata(null));

		public OperationStatusReporter Reporter
		{
			get { return (OperationStatusReporter)GetValue(ReporterProperty); }
			set { SetValue(ReporterProperty, value); }
		}

		private void CancelOrDismiss_Click(object sender, RoutedEventArgs e)
		{
			Reporter?.CancelOperationsOrDismissErrors();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ReporterProperty)
				Controller.SetReporter(e.NewValue as OperationStatusReporter);
		}
	}
}
