/*
 * Pairs a path string with a DateTime timestamp in one value type.
 */
using System;

namespace VisualGDB.Interfaces
{
    public struct PathWithTimestamp
    {
        public string Path;
        public DateTime Timestamp;
    }
}
