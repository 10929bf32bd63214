using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalleRio.GUI;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	/// <summary>
	/// The Visual Watch window: each watched expression drawn as a graph, read again each time the
	/// program of the session stops. An array (or, with an element count, the elements that a
	/// pointer or array starts) is drawn element by element; a scalar is drawn as the values it had
	/// at the stops so far. Expressions come from the editor and the debugger's watch commands, or
	/// from the box at the top; Delete removes the selected ones.
	/// </summary>
	public class VisualWatchToolControl : UserControl, IToolWindowBase
	{
		readonly ListBox _List = new ListBox();
		readonly TextBox _NewExpression = new TextBox { Margin = new Thickness(4), MinWidth = 200 };

		public VisualWatchToolControl()
		{
			Controller = new ControllerImpl(this);

			_List.ItemsSource = Controller.Watches;
			_List.ItemTemplate = CreateWatchTemplate();
			_List.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			_List.KeyDown += List_KeyDown;

			var add = new Button { Content = "Add", Margin = new Thickness(4) };
			add.Click += (s, e) => AddNewExpression();
			_NewExpression.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
					AddNewExpression();
			};

			var top = new DockPanel();
			DockPanel.SetDock(add, Dock.Right);
			top.Children.Add(add);
			top.Children.Add(_NewExpression);

			var panel = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			panel.Children.Add(top);
			panel.Children.Add(_List);
			Content = panel;
		}

		public ControllerImpl Controller { get; }

		static DataTemplate CreateWatchTemplate()
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(FrameworkElement.MarginProperty, new Thickness(2));

			var title = new FrameworkElementFactory(typeof(TextBlock));
			title.SetBinding(TextBlock.TextProperty, new Binding(nameof(VisualWatch.Title)));
			title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
			panel.AppendChild(title);

			var graph = new FrameworkElementFactory(typeof(Polyline));
			graph.SetBinding(Polyline.PointsProperty, new Binding(nameof(VisualWatch.Points)));
			graph.SetValue(Shape.StrokeProperty, Brushes.SteelBlue);
			graph.SetValue(Shape.StrokeThicknessProperty, 1.5);
			graph.SetValue(FrameworkElement.WidthProperty, VisualWatch.GraphWidth);
			graph.SetValue(FrameworkElement.HeightProperty, VisualWatch.GraphHeight);
			graph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
			panel.AppendChild(graph);

			var status = new FrameworkElementFactory(typeof(TextBlock));
			status.SetBinding(TextBlock.TextProperty, new Binding(nameof(VisualWatch.Status)));
			panel.AppendChild(status);

			return new DataTemplate { VisualTree = panel };
		}

		void AddNewExpression()
		{
			string expression = _NewExpression.Text.Trim();
			if (expression == "")
				return;
			Controller.AddVisualWatch(expression, -1, ScalarVariableType.Unknown);
			_NewExpression.Text = "";
		}

		void List_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Delete)
				return;
			foreach (var watch in _List.SelectedItems.OfType<VisualWatch>().ToArray())
				Controller.RemoveVisualWatch(watch);
			e.Handled = true;
		}

		public class ControllerImpl
		{
			readonly VisualWatchToolControl _Control;
			GdbCompletionHost _Host;
			bool _Stopped;

			public ControllerImpl(VisualWatchToolControl control)
			{
				_Control = control;
			}

			public ObservableCollection<VisualWatch> Watches { get; } = new ObservableCollection<VisualWatch>();

			/// <summary>
			/// Follows the stops of the session that started (AddIn's visual watch activation). The
			/// watches stay and are read again at its first stop.
			/// </summary>
			public void Initialize(GdbCompletionHost host)
			{
				if (_Host != null)
					Detach(_Host.Session);
				_Host = host;
				_Stopped = false;
				if (host?.Session != null)
				{
					host.Session.StopReceived += Session_StopReceived;
					host.Session.CommandSending += Session_CommandSending;
					host.Session.SessionEnded += Session_SessionEnded;
				}
				foreach (var watch in Watches)
					watch.Reset(host == null ? "No debug session is running." : "Waiting for the program to stop.");
			}

			/// <summary>
			/// Adds an expression to draw. With maxLength above 0 the expression's first maxLength
			/// elements are drawn (an array or a pointer); type tells how its values read where GDB
			/// gives them in more than one form (Unknown: as GDB prints them).
			/// </summary>
			public void AddVisualWatch(string expression, int maxLength, ScalarVariableType type)
			{
				var watch = new VisualWatch(expression, maxLength, type);
				Watches.Add(watch);
				if (_Host == null)
					watch.Reset("No debug session is running.");
				else if (_Stopped)
				{
					var session = _Host.Session;
					ThreadPool.QueueUserWorkItem(_ => Read(session, new[] { watch }));
				}
				else
					watch.Reset("Waiting for the program to stop.");
			}

			public void RemoveVisualWatch(VisualWatch watch) => Watches.Remove(watch);

			void Detach(GdbSession2 session)
			{
				if (session == null)
					return;
				session.StopReceived -= Session_StopReceived;
				session.CommandSending -= Session_CommandSending;
				session.SessionEnded -= Session_SessionEnded;
			}

			void Session_StopReceived(ResponseSession session, ItemEventArgs stop)
			{
				if (stop.Reason == GDBController.KnownStopReason.Exited)
					return;
				_Stopped = true;
				var watches = _Control.Dispatcher.Invoke(new Func<VisualWatch[]>(() => Watches.ToArray()));
				// GDB cannot answer on the thread that reports the stop.
				ThreadPool.QueueUserWorkItem(_ => Read((GdbSession2)session, watches));
			}

			void Session_CommandSending(ResponseSession session, ExecutionState2 state) => _Stopped = false;

			void Session_SessionEnded(ResponseSession session)
			{
				Detach((GdbSession2)session);
				_Stopped = false;
				_Control.Dispatcher.BeginInvoke(new Action(() =>
				{
					foreach (var watch in Watches)
						watch.Status = "The debug session has ended.";
				}));
			}

			void Read(GdbSession2 session, VisualWatch[] watches)
			{
				foreach (var watch in watches)
				{
					string text = session.EvaluateExpression(watch.GdbExpression);
					_Control.Dispatcher.BeginInvoke(new Action(() => watch.Update(text)));
				}
			}
		}

		/// <summary>
		/// One watched expression and the values it is drawn from.
		/// </summary>
		public class VisualWatch : ObservableBase
		{
			internal const double GraphWidth = 300, GraphHeight = 80;
			const int MaxHistory = 100;

			static readonly Regex RepeatedValue = new Regex(@"^(.*) <repeats (\d+) times>$");
			static readonly Regex Number = new Regex(@"^[-+]?(0x[0-9a-fA-F]+|[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?)");

			readonly List<double> _History = new List<double>();
			double[] _Values = new double[0];
			string _Status = "";

			public VisualWatch(string expression, int maxLength, ScalarVariableType type)
			{
				Expression = expression;
				MaxLength = maxLength;
				Type = type;
			}

			public string Expression { get; }
			public int MaxLength { get; }
			public ScalarVariableType Type { get; }

			public string Title => MaxLength > 0 ? Expression + " [" + MaxLength + "]" : Expression;

			/// <summary>
			/// GDB's form for the first MaxLength elements: expr[0]@count.
			/// </summary>
			internal string GdbExpression => MaxLength > 0 ? "(" + Expression + ")[0]@" + MaxLength : Expression;

			public double[] Values => _Values;

			public PointCollection Points { get; private set; } = new PointCollection();

			public string Status
			{
				get => _Status;
				set
				{
					_Status = value;
					OnPropertyChanged();
				}
			}

			internal void Reset(string status)
			{
				_History.Clear();
				SetValues(new double[0]);
				Status = status;
			}

			/// <summary>
			/// Takes what GDB printed for the expression at a stop (null: GDB could not evaluate it).
			/// </summary>
			internal void Update(string text)
			{
				if (text == null)
				{
					Status = "Cannot evaluate " + GdbExpression;
					return;
				}

				text = text.Trim();
				if (text.StartsWith("{"))
				{
					var values = ParseArray(text);
					SetValues(values);
					Status = values.Length == 0 ? "No numeric elements: " + text : Describe(values) + ", " + values.Length + " elements";
					return;
				}

				double? value = ParseScalar(text, Type);
				if (value == null)
				{
					Status = "Not a number: " + text;
					return;
				}

				_History.Add(value.Value);
				if (_History.Count > MaxHistory)
					_History.RemoveAt(0);
				SetValues(_History.ToArray());
				Status = "Value " + text + "; " + Describe(_Values) + " over the last " + _Values.Length + " stops";
			}

			void SetValues(double[] values)
			{
				_Values = values;
				Points = ToPoints(values);
				OnPropertyChanged(nameof(Values));
				OnPropertyChanged(nameof(Points));
			}

			static string Describe(double[] values) => "min " + values.Min().ToString(CultureInfo.InvariantCulture) + ", max " + values.Max().ToString(CultureInfo.InvariantCulture);

			/// <summary>
			/// The values scaled into the graph: first to last from left to right, lowest at the
			/// bottom and highest at the top.
			/// </summary>
			internal static PointCollection ToPoints(double[] values)
			{
				var points = new PointCollection();
				if (values.Length == 0)
					return points;
				double min = values.Min(), max = values.Max();
				double range = max > min ? max - min : 1;
				double step = values.Length > 1 ? GraphWidth / (values.Length - 1) : 0;
				for (int i = 0; i < values.Length; i++)
					points.Add(new Point(i * step, GraphHeight - (values[i] - min) / range * GraphHeight));
				return points;
			}

			/// <summary>
			/// The numbers of an array as GDB prints it: "{1, 2, 0 &lt;repeats 14 times&gt;}"; a
			/// nested array or structure gives its members in order, and a "name = value" member its
			/// value.
			/// </summary>
			internal double[] ParseArray(string text)
			{
				var result = new List<double>();
				foreach (string element in SplitElements(text))
				{
					string item = element;
					int count = 1;
					var m = RepeatedValue.Match(item);
					if (m.Success)
					{
						item = m.Groups[1].Value.Trim();
						count = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
					}

					int eq = item.IndexOf(" = ", StringComparison.Ordinal);
					if (eq >= 0 && !item.StartsWith("{"))
						item = item.Substring(eq + 3).Trim();

					if (item.StartsWith("{"))
					{
						var inner = ParseArray(item);
						for (int i = 0; i < count; i++)
							result.AddRange(inner);
						continue;
					}

					double? value = ParseScalar(item, Type);
					if (value != null)
						for (int i = 0; i < count; i++)
							result.Add(value.Value);
				}
				return result.ToArray();
			}

			/// <summary>
			/// The elements of "{...}" at its own level, split at the commas outside nested braces
			/// and quotes.
			/// </summary>
			static IEnumerable<string> SplitElements(string text)
			{
				int end = text.LastIndexOf('}');
				string body = text.Substring(1, (end > 0 ? end : text.Length) - 1);
				int depth = 0, start = 0;
				char quote = '\0';
				for (int i = 0; i < body.Length; i++)
				{
					char c = body[i];
					if (quote != '\0')
					{
						if (c == '\\')
							i++;
						else if (c == quote)
							quote = '\0';
					}
					else if (c == '"' || c == '\'')
						quote = c;
					else if (c == '{')
						depth++;
					else if (c == '}')
						depth--;
					else if (c == ',' && depth == 0)
					{
						yield return body.Substring(start, i - start).Trim();
						start = i + 1;
					}
				}
				if (body.Substring(start).Trim() != "")
					yield return body.Substring(start).Trim();
			}

			/// <summary>
			/// A value as GDB prints it: a number ("-3", "1.5e3", "0x1f"), a character ("65 'A'"),
			/// or a boolean; null when it is none of these.
			/// </summary>
			internal static double? ParseScalar(string text, ScalarVariableType type)
			{
				text = text.Trim();
				if (text == "true")
					return 1;
				if (text == "false")
					return 0;

				var m = Number.Match(text);
				if (!m.Success || m.Length == 0)
					return null;

				string number = m.Value;
				bool negative = number.StartsWith("-");
				string digits = number.TrimStart('-', '+');
				double value;
				if (digits.StartsWith("0x"))
				{
					ulong raw = ulong.Parse(digits.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
					value = ReinterpretRaw(raw, type);
				}
				else
					value = double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);
				return negative ? -value : value;
			}

			/// <summary>
			/// A hexadecimal value as the type's signed integer where the type says it is one.
			/// </summary>
			static double ReinterpretRaw(ulong raw, ScalarVariableType type)
			{
				switch (type)
				{
					case ScalarVariableType.SignedInteger8:
						return (sbyte)raw;
					case ScalarVariableType.SignedInteger16:
						return (short)raw;
					case ScalarVariableType.SignedInteger32:
						return (int)raw;
					case ScalarVariableType.SignedInteger64:
						return (long)raw;
					default:
						return raw;
				}
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
