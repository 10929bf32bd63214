using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GardaTec.Graphs;
using ZalmeZa.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// The overlays of a graph window: the sample nearest to the mouse is highlighted, a click
	/// anchors it, and the enabled range functions (min, max, average, stddev) are computed over
	/// the samples of the band between the selection ends, or between the anchor and the mouse.
	/// </summary>
	public class GraphOverlayHelper
	{
		private readonly GraphHost _Host;
		private PlacedGraphDocument.PlacedPoint _LastHighlighted;
		private PlacedGraphDocument.PlacedPoint _Anchor;

		public RangeFunctionWrapperCollection RangeFunctions { get; }

		public GraphOverlayHelper(GraphHost host)
		{
			_Host = host;
			RangeFunctions = new RangeFunctionWrapperCollection(host?.GraphPreferences);
		}

		public void UpdateOverlayModels(UpdateGraphOverlayModelsEventArgs e)
		{
			var document = e.Document;
			if (document == null)
				return;

			var highlighted = FindNearestSample(document, e.Position);
			document.Overlays.HighlightedPointPosition = highlighted;
			_LastHighlighted = highlighted;

			double from = double.NaN, to = double.NaN;
			var band = highlighted?.Band ?? document.FindBandAt(e.Position.Y);
			if (document.Selection.SelectionStart != null && document.Selection.SelectionEnd != null)
			{
				from = document.Selection.SelectionStart.DataX;
				to = document.Selection.SelectionEnd.DataX;
				band = document.Selection.SelectionStart.Band ?? band;
			}
			else if (_Anchor != null && highlighted != null && _Anchor.Band == highlighted.Band)
			{
				from = _Anchor.DataX;
				to = highlighted.DataX;
			}

			RangeFunctions.Compute(band, Math.Min(from, to), Math.Max(from, to));
		}

		/// <summary>
		/// A left click anchors the highlighted sample, so that the range functions cover the
		/// samples from it to the mouse; a click away from any sample drops the anchor.
		/// </summary>
		public void ProcessMouseDown(MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				_Anchor = _LastHighlighted;
		}

		/// <summary>
		/// The sample of the band under the mouse that lies closest to the mouse on the screen,
		/// looking at the samples on both sides of the mouse's X in each series.
		/// </summary>
		internal static PlacedGraphDocument.PlacedPoint FindNearestSample(PlacedGraphDocument document, Point position)
		{
			var band = document.FindBandAt(position.Y);
			if (band == null)
				return null;
			double x = document.VisualToX(position.X);
			if (double.IsNaN(x))
				return null;

			PlacedGraphDocument.PlacedPoint best = null;
			double bestDistance = double.MaxValue;
			foreach (var series in band.Series)
			{
				var data = series.Data;
				if (data == null)
					continue;
				int below = data.FindLastIndexBelow(x);
				foreach (var index in new[] { below, data.FindNearestValidIndex(below, 1, out _) })
				{
					if (index < 0 || index >= data.Length)
						continue;
					double dataX = data.GetX(index), dataY = data.GetY(index);
					var visual = new Point(document.XToVisual(dataX), band.YToVisual(dataY));
					if (double.IsNaN(visual.X) || double.IsNaN(visual.Y))
						continue;
					double distance = (visual - position).Length;
					if (distance < bestDistance)
					{
						bestDistance = distance;
						best = new PlacedGraphDocument.PlacedPoint(visual, dataX, dataY, band);
					}
				}
			}
			return best;
		}

		public class RangeFunctionWrapperCollection
		{
			private readonly IWritableValueSource<DebuggerGraphPreferences> _Preferences;

			public RangeFunctionWrapper[] Wrappers { get; }

			public RangeFunctionWrapperCollection(IWritableValueSource<DebuggerGraphPreferences> preferences)
			{
				_Preferences = preferences;
				Wrappers = new[]
				{
					new RangeFunctionWrapper(this, "min", v => v.Min()),
					new RangeFunctionWrapper(this, "max", v => v.Max()),
					new RangeFunctionWrapper(this, "average", v => v.Average()),
					// The population standard deviation (divided by n).
					new RangeFunctionWrapper(this, "stddev", v => { var avg = v.Average(); return Math.Sqrt(v.Sum(a => (a - avg) * (a - avg)) / v.Length); }),
				};
				ApplyEnabledFlagsFromSettings();
			}

			/// <summary>
			/// Takes the enabled functions from the graph preferences (IDs separated by ';').
			/// </summary>
			public void ApplyEnabledFlagsFromSettings()
			{
				var ids = (_Preferences?.Current?.EnabledRangeFunctions ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var wrapper in Wrappers)
					wrapper.SetEnabled(ids.Contains(wrapper.ID));
			}

			internal void SaveEnabledFlags()
			{
				if (_Preferences == null)
					return;
				_Preferences.Fetch().EnabledRangeFunctions = string.Join(";", Wrappers.Where(w => w.IsEnabled).Select(w => w.ID));
				_Preferences.Reset();
			}

			/// <summary>
			/// Computes the enabled functions over the valid Y values of the band's series whose X
			/// lies in [from, to]; with no such values (or no range) the results are cleared.
			/// </summary>
			internal void Compute(PlacedGraphDocument.PlacedBand band, double from, double to)
			{
				var values = new List<double>();
				if (band != null && !double.IsNaN(from) && !double.IsNaN(to))
				{
					foreach (var series in band.Series)
					{
						var data = series.Data;
						if (data == null)
							continue;
						for (int i = Math.Max(0, data.FindLastIndexBelow(from)); i < data.Length; i++)
						{
							double x = data.GetX(i), y = data.GetY(i);
							if (x > to)
								break;
							if (x >= from && !double.IsNaN(y))
								values.Add(y);
						}
					}
				}

				var array = values.ToArray();
				foreach (var wrapper in Wrappers)
					wrapper.SetResult(wrapper.IsEnabled && array.Length > 0 ? wrapper.Function(array) : null);
			}

			public class RangeFunctionWrapper : ObservableBase
			{
				private readonly RangeFunctionWrapperCollection _Collection;
				private bool _IsEnabled;

				public readonly string ID;
				internal readonly Func<double[], double> Function;

				public RangeFunctionWrapper(RangeFunctionWrapperCollection collection, string id, Func<double[], double> function)
				{
					_Collection = collection;
					ID = id;
					Function = function;
				}

				public bool IsEnabled
				{
					get => _IsEnabled;
					set
					{
						if (_IsEnabled == value)
							return;
						SetEnabled(value);
						_Collection.SaveEnabledFlags();
					}
				}

				/// <summary>
				/// The function's value over the current range, or null.
				/// </summary>
				public double? Result { get; private set; }

				public string ResultText => Result.HasValue ? ID + " = " + Result.Value.ToString("g6") : null;

				internal void SetEnabled(bool value)
				{
					_IsEnabled = value;
					OnPropertyChanged(nameof(IsEnabled));
				}

				internal void SetResult(double? result)
				{
					if (Result == result)
						return;
					Result = result;
					OnPropertyChanged(nameof(Result));
					OnPropertyChanged(nameof(ResultText));
				}

				public override string ToString() => ID;
			}
		}
	}
}
