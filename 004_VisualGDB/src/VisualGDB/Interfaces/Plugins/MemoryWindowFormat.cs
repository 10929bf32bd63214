/*
 * Combines a data width, a numeric format and a text format into one memory window format value.
 */
using System;

namespace VisualGDB.Interfaces.Plugins
{
    public enum MemoryWindowDataWidth
    {
        None, OneByte, TwoBytes, FourBytes, EightBytes, Float, Double
    }

    /// <summary>
    /// A default instance has DataWidth None, DataFormat Hexadecimal and TextFormat None, because
    /// the first member of each enum is zero.
    /// </summary>
    public struct MemoryWindowFormat
    {
        public MemoryWindowDataWidth DataWidth;
        public MemoryWindowDataFormat DataFormat;
        public MemoryWindowTextFormat TextFormat;
    }
}
