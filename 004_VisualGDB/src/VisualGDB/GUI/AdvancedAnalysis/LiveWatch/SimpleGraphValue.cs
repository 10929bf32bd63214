/*
 * ScaleMode describes one vertical-scaling choice for graphs, notifying listeners when its bounds
 * change. NormalModes lists the fixed choices plus a Factory entry, which turns its own edited
 * bounds into a new Manual mode. SimpleGraphValue holds one timestamped raw sample and converts it
 * to a number through a supplied formatter.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Specialized;
using System;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;
using Dravidor.GUI.WPF.Controls.ComboBoxes;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public class ScaleMode : IComparable, System.ComponentModel.INotifyPropertyChanged
	{
		public readonly GraphScaleModeType Type;
		double _MinValue;
		double _MaxValue = 1;
		public ScaleMode(GraphScaleModeType type)
		{
			Type = type;
		}

		public double MinValue { get => _MinValue; set
			{
				_MinValue = value;
				OnPropertyChanged("MinValue");
			}

		}
		public double MaxValue { get => _MaxValue; set
			{
				_MaxValue = value;
				OnPropertyChanged("MaxValue");
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Orders by Type, then MinValue, then MaxValue; any non-ScaleMode argument yields -1. For
		/// example, Manual 0..5 against Manual 0..10 ties on Type and MinValue, so MaxValue decides
		/// and the result is -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is ScaleMode s))
				return -1;
			if (s.Type != Type)
				return Type.CompareTo(s.Type);
			if (s.MinValue != MinValue)
				return MinValue.CompareTo(s.MinValue);
			return MaxValue.CompareTo(s.MaxValue);
		}

		public override string ToString()
		{
			switch (Type)
			{
				case GraphScaleModeType.ScaleToCommonMinMax:
					return "Same scale for all";
				case GraphScaleModeType.ScaleToCommonMinMaxAndAlwaysShowZero:
					return "Same scale for all (always show zero)";
				case GraphScaleModeType.ScaleIndependently:
					return "Stretch every graph vertically";
				case GraphScaleModeType.OnSeparateRows:
					return "Show graphs below each other";
				case GraphScaleModeType.Manual:
					// Only Manual shows its bounds, for example "Manual (0 .. 10)".
					return $"Manual ({MinValue} .. {MaxValue})";
				case GraphScaleModeType.Custom:
					return "Edit...";
				default:
					return "???";
			}
		}

		public class Factory : ScaleMode, IAdvancedEditableComboBoxItemFactory
		{
			public Factory() : base(GraphScaleModeType.Custom)
			{
			}

			public object CreateItem()
			{
				// Equal bounds such as 3..3 are rejected too, because the check uses <=.
				if (MaxValue <= MinValue)
					throw new Exception("Maximum value should be greater than the minimum value");
				// Copies the bounds into a new instance, so later edits on the factory don't
				// change modes it already created.
				return new ScaleMode(GraphScaleModeType.Manual) { MinValue = MinValue, MaxValue = MaxValue };
			}
		}

		/// <summary>
		/// The single Factory instance here belongs to this static array, so every user of the
		/// array shares its edited bounds.
		/// </summary>
		public static ScaleMode[] NormalModes = new ScaleMode[]
		{
			new ScaleMode(GraphScaleModeType.ScaleToCommonMinMax),
			new ScaleMode(GraphScaleModeType.ScaleToCommonMinMaxAndAlwaysShowZero),
			new ScaleMode(GraphScaleModeType.ScaleIndependently),
			new ScaleMode(GraphScaleModeType.OnSeparateRows),
			new Factory()
		};
	}

	public struct SimpleGraphValue
	{
		public readonly int Msec;
		public readonly DateTime RealTime;
		public readonly byte[] RawValue;
		public SimpleGraphValue(int msec, DateTime realTime, byte[] rawValue)
		{
			Msec = msec;RealTime = realTime;RawValue = rawValue;
		}

		public override string ToString()
		{
			// Each byte prints as two hex digits, so a sample at 12 ms holding 0x0A and 0xFF gives
			// "[12] 0a ff". A null RawValue prints only "[12] ".
			return $"[{Msec}] " + string.Join(" ", (RawValue ?? new byte[0]).ArraySelect(v => $"{v:x2}"));
		}

		public object ToNumber(IDeprecatedLiveWatchFormatter formatter)
		{
			// Uses ToNumber2 when the formatter implements ILiveWatchFormatter2 and returns
			// non-null. Otherwise it falls back to ToNumber.
			return ((formatter as ILiveWatchFormatter2)?.ToNumber2(RawValue)) ?? formatter.ToNumber(RawValue);
		}
	}
}
