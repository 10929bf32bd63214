using System;

namespace VisualGDBExtensibility
{
    /// <summary>
    /// The language of a stack frame as the IDE knows it: its display name and its language GUID.
    /// </summary>
    public struct DebugLanguageInfo
    {
        public readonly string Name;
        public readonly Guid GUID;

        public DebugLanguageInfo(string name, Guid guid)
        {
            Name = name;
            GUID = guid;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
