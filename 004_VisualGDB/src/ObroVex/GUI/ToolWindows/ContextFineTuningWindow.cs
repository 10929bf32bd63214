using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using GardaTec;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The AI context window that the package's AIContextToolWindowObject hosts, beside the AI
	/// session window (AdvancedLinearSessionWindow): the context that the shown session's next
	/// step is sent with (its SessionModel's RequestContext): the primary scope's annotation, the
	/// extra context summary, and the auxiliary scopes, of which the selected one can be removed
	/// and the auto-discovered references shown or hidden.
	/// </summary>
	public class ContextFineTuningWindow
	{
		public readonly ModelImpl Model;

		public ContextFineTuningWindow(AIEngine engine)
		{
			Model = new ModelImpl(engine);
		}

		public class ModelImpl : IPortableToolWindow
		{
			readonly DockPanel _Control = new DockPanel();
			readonly TextBlock _Summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
			readonly ListBox _Scopes = new ListBox();
			readonly CheckBox _ShowAutoReferences = new CheckBox();
			readonly Button _Remove = new Button { Content = "Remove selected scope" };
			AIChatView _SessionModel;

			public readonly AIEngine Engine;

			public ModelImpl(AIEngine engine)
			{
				Engine = engine;
				DockPanel.SetDock(_Summary, Dock.Top);
				DockPanel.SetDock(_ShowAutoReferences, Dock.Bottom);
				DockPanel.SetDock(_Remove, Dock.Bottom);
				_Control.Children.Add(_Summary);
				_Control.Children.Add(_ShowAutoReferences);
				_Control.Children.Add(_Remove);
				_Control.Children.Add(_Scopes);

				_Scopes.DisplayMemberPath = nameof(Models.AuxiliaryScopeItem.Name);
				_Scopes.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(Workspace2.FilteredAuxiliaryScopes)));
				_Scopes.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(Workspace2.SelectedAuxiliaryScope)) { Mode = BindingMode.TwoWay });
				_ShowAutoReferences.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Workspace2.AutoReferencesText)));
				_ShowAutoReferences.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Workspace2.ShowAutoReferences)) { Mode = BindingMode.TwoWay });
				_Remove.Click += OnRemoveClicked;
				Refresh();
			}

			/// <summary>
			/// The session whose context the window shows (null: none); setting it moves the
			/// window's subscription to the new session's request context.
			/// </summary>
			public AIChatView SessionModel
			{
				get => _SessionModel;
				set
				{
					if (_SessionModel != null)
						_SessionModel.RequestContext.PropertyChanged -= OnContextPropertyChanged;
					_SessionModel = value;
					if (_SessionModel != null)
						_SessionModel.RequestContext.PropertyChanged += OnContextPropertyChanged;
					_Control.DataContext = _SessionModel?.RequestContext;
					Refresh();
				}
			}

			public string Name => "AI Context";

			public object Control => _Control;

			public event EventHandler TitleChanged;

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			void OnContextPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				_Control.Dispatcher.BeginInvoke(new Action(Refresh));
			}

			void Refresh()
			{
				var context = _SessionModel?.RequestContext;
				_Control.IsEnabled = context != null;
				if (context == null)
				{
					_Summary.Text = "No AI session is active.";
					return;
				}

				_Summary.Text = context.PrimaryScopeAnnotationText;
				if (!string.IsNullOrEmpty(context.ExtraContextSummary))
					_Summary.Text += Environment.NewLine + context.ExtraContextSummary;
				// The switch is offered only while auto-discovered references exist.
				_ShowAutoReferences.Visibility = context.AutoReferencesText == null ? Visibility.Collapsed : Visibility.Visible;
			}

			void OnRemoveClicked(object sender, RoutedEventArgs e)
			{
				try
				{
					_SessionModel?.RequestContext.RemoveSelectedScope();
				}
				catch (Exception ex)
				{
					// A scope added at an earlier step cannot be removed; the user is told why.
					Dialogs2.ShowError(ex.Message);
				}
			}
		}
	}
}
