using System;
using System.Globalization;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Creates the built-in live watch formatters for plain scalar values and formats plotted numbers.
/// </summary>
internal static class FormatterFactory
{
	/// <summary>
	/// Integers are shown in decimal when decimalIntegers is set, otherwise in hex. Fixed-point types
	/// are signed with half of their bits after the binary point.
	/// </summary>
	public static IDeprecatedLiveWatchFormatter GetSimpleFormatter(ScalarVariableType type, bool decimalIntegers)
	{
		return new ScalarFormatter(type, decimalIntegers);
	}

	/// <summary>
	/// Axis and label text for a plotted value: up to 6 significant digits, e.g. 1234.5678 gives
	/// "1234.57".
	/// </summary>
	public static string FormatNumber(double value)
	{
		return value.ToString("g6", CultureInfo.InvariantCulture);
	}

	class ScalarFormatter : IDeprecatedLiveWatchFormatter, ILiveWatchFormatter2
	{
		readonly ScalarVariableType m_Type;
		readonly bool m_Decimal;

		public ScalarFormatter(ScalarVariableType type, bool decimalIntegers)
		{
			m_Type = type;
			m_Decimal = decimalIntegers;
		}

		public override string ToString() => m_Type.ToString();

		object ToValue(byte[] bytes)
		{
			switch (m_Type)
			{
				case ScalarVariableType.Bool8:
					return bytes[0] != 0;
				case ScalarVariableType.SignedInteger8:
					return (sbyte)bytes[0];
				case ScalarVariableType.UnsignedInteger8:
					return bytes[0];
				case ScalarVariableType.SignedInteger16:
					return BitConverter.ToInt16(bytes, 0);
				case ScalarVariableType.UnsignedInteger16:
					return BitConverter.ToUInt16(bytes, 0);
				case ScalarVariableType.SignedInteger32:
					return BitConverter.ToInt32(bytes, 0);
				case ScalarVariableType.UnsignedInteger32:
					return BitConverter.ToUInt32(bytes, 0);
				case ScalarVariableType.SignedInteger64:
					return BitConverter.ToInt64(bytes, 0);
				case ScalarVariableType.UnsignedInteger64:
					return BitConverter.ToUInt64(bytes, 0);
				case ScalarVariableType.Float32:
					return BitConverter.ToSingle(bytes, 0);
				case ScalarVariableType.Float64:
					return BitConverter.ToDouble(bytes, 0);
				case ScalarVariableType.FixedPoint16:
					return BitConverter.ToInt16(bytes, 0) / 256.0;
				case ScalarVariableType.FixedPoint32:
					return BitConverter.ToInt32(bytes, 0) / 65536.0;
				case ScalarVariableType.FixedPoint64:
					return BitConverter.ToInt64(bytes, 0) / 4294967296.0;
				default:
					throw new NotSupportedException("Unsupported scalar type: " + m_Type);
			}
		}

		public string FormatValue(byte[] bytes)
		{
			object value = ToValue(bytes);
			if (value is bool b)
				return b ? "true" : "false";
			if (value is float f)
				return f.ToString(CultureInfo.InvariantCulture);
			if (value is double d)
				return d.ToString(CultureInfo.InvariantCulture);
			if (m_Decimal)
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			return string.Format("0x{0:x}", value);
		}

		public double ToNumber(byte[] bytes)
		{
			object value = ToValue(bytes);
			if (value is bool b)
				return b ? 1 : 0;
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// 64-bit integers keep their exact value; other types give null so that ToNumber is used.
		/// </summary>
		public object ToNumber2(byte[] bytes)
		{
			if (m_Type == ScalarVariableType.SignedInteger64 || m_Type == ScalarVariableType.UnsignedInteger64)
				return ToValue(bytes);
			return null;
		}
	}
}
