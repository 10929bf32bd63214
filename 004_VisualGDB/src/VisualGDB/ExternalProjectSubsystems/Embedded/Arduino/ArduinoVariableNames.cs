/*
 * Holds Arduino build data: macro lists split by configuration, variable names for upload limits
 * and the compiler, and a component flag set.
 */
using System;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino {
    public struct ArduinoPreprocessorMacros {
        public string[] Common, DebugOnly, ReleaseOnly;
    }

    public struct ArduinoVariableNames {
        public string MaximumUploadSize, MaximumUploadDataSize;
        public string[] CompilerCommand, CompilerPath;
    }

    /// <summary>
    /// Values are powers of two, so they combine; for example, Core | Sketch gives 3.
    /// </summary>
    [Flags]
    public enum ArduinoComponentType {
        None = 0,
        Core = 1,
        Sketch = 2,
        Libraries = 4,
    }
}
