/*
 * Pairs a test name with its Guid in one value type.
 */
using System;

namespace VisualGDB.TestEngine
{
    public struct TestGUIDRecord
    {
        public string TestName;
        public Guid GUID;
    }
}
