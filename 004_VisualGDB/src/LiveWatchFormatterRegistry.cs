/*
 * Builds, once per instance, the default Live Watch formatters grouped by value size in bytes, and
 * serves them by size or by scalar type. The constructor fills both dictionaries through
 * GetSimpleFormatter, so a type lookup returns the same formatter instance that appears in the
 * size arrays. GetFormatters relies on that shared identity to move the caller's preferred type to
 * the front.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;

internal class LiveWatchFormatterRegistry
{
    public IEnumerable<KeyValuePair<int, ILiveWatchFormatter[]>> FormatsByByteCount => m_DefaultFormatters;

    /// <summary>
    /// Maps a size of 1, 2, 4 or 8 bytes to the formatters offered for values of that size.
    /// </summary>
    private Dictionary<int, ILiveWatchFormatter[]> m_DefaultFormatters = new Dictionary<int, ILiveWatchFormatter[]>();

    /// <summary>
    /// Filled as a side effect of GetSimpleFormatter, so it holds only the scalar types listed in
    /// the constructor.
    /// </summary>
    private Dictionary<ScalarVariableType, ILiveWatchFormatter> m_DefaultFormats = new Dictionary<ScalarVariableType, ILiveWatchFormatter>();

    public LiveWatchFormatterRegistry()
    {
        // Only the 1-byte list gets the HEX+ASCII formatter appended, and because it bypasses
        // GetSimpleFormatter it has no entry in m_DefaultFormats.
        m_DefaultFormatters[1] = new ScalarVariableType[3]
        {
            ScalarVariableType.SignedInteger8,
            ScalarVariableType.UnsignedInteger8,
            ScalarVariableType.Bool8
        }.ArraySelect<ScalarVariableType, ILiveWatchFormatter>(GetSimpleFormatter).AppendSlow<ILiveWatchFormatter>(new HexAsciiFormatter()).ToArray();
        m_DefaultFormatters[2] = new ScalarVariableType[3]
        {
            ScalarVariableType.SignedInteger16,
            ScalarVariableType.UnsignedInteger16,
            ScalarVariableType.FixedPoint16
        }.ArraySelect<ScalarVariableType, ILiveWatchFormatter>(GetSimpleFormatter);
        m_DefaultFormatters[4] = new ScalarVariableType[4]
        {
            ScalarVariableType.SignedInteger32,
            ScalarVariableType.UnsignedInteger32,
            ScalarVariableType.Float32,
            ScalarVariableType.FixedPoint32
        }.ArraySelect<ScalarVariableType, ILiveWatchFormatter>(GetSimpleFormatter);
        m_DefaultFormatters[8] = new ScalarVariableType[4]
        {
            ScalarVariableType.SignedInteger64,
            ScalarVariableType.UnsignedInteger64,
            ScalarVariableType.Float64,
            ScalarVariableType.FixedPoint64
        }.ArraySelect<ScalarVariableType, ILiveWatchFormatter>(GetSimpleFormatter);
    }

    private ILiveWatchFormatter GetSimpleFormatter(ScalarVariableType t)
    {
        // Records the formatter under its type before returning it, so GetFormatter and
        // GetFormatters can later find this exact instance.
        IDeprecatedLiveWatchFormatter deprecatedLiveWatchFormatter = FormatterFactory.GetSimpleFormatter(t, true);
        m_DefaultFormats[t] = deprecatedLiveWatchFormatter;
        return deprecatedLiveWatchFormatter;
    }

    public ILiveWatchFormatter GetFormatter(ScalarVariableType type)
    {
        return m_DefaultFormats.GetOrDefault(type);
    }

    public ILiveWatchFormatter[] GetFormatters(int bytes, ScalarVariableType providedType)
    {
        ILiveWatchFormatter[] orDefault = m_DefaultFormatters.GetOrDefault(bytes);
        if (orDefault == null)
        {
            // An unknown size such as 3 yields an empty array rather than null.
            orDefault = new IDeprecatedLiveWatchFormatter[0];
        }
        ILiveWatchFormatter[] array = orDefault;
        // If providedType has no registered formatter or is absent from this size's list, the
        // stored array itself is returned unchanged.
        if (array.Length != 0 && m_DefaultFormats.TryGetValue(providedType, out var value))
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == value)
                {
                    // Cloning keeps the shared array in its constructor order; for 4 bytes with
                    // Float32, [S32,U32,F32,FP32] becomes [F32,U32,S32,FP32] by swapping indexes 0
                    // and 2.
                    array = (ILiveWatchFormatter[])array.Clone();
                    ILiveWatchFormatter obj = array[0];
                    array[0] = array[i];
                    array[i] = obj;
                    break;
                }
            }
        }
        return array;
    }
}
