using System;

namespace CppProjectEngine.Settings
{
    /// <summary>
    /// Marks a settings group that the engine's background parser reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public class ParserHintAttribute : Attribute
    {
    }
}
