/*
 * A serializable pair of used and total memory amounts for tests.
 */
using System;

namespace VisualGDB.AutoTests
{
    [Serializable]
    public struct TestableMemoryUtilizationSummary
    {
        public ulong Used;
        public ulong Total;
    }
}
