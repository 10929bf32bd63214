using BSPEngine;
using VisualGDB.Backend.Subsystems;
using PreprocessorMacro = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.PreprocessorMacro;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// What an mbed project tells the IDE about a configuration's build: the memories and the
    /// TARGET_ macros of its mbed target, its built tests and how a build runs them, and the baud
    /// rate of the device's console (the sizes of FLASH and RAM are in the base).
    /// </summary>
    public class MbedProjectIDEInfo : ExternalEmbeddedSpecificIDEInfo
    {
        public AdvancedMemoryMap OptionalMemoryMap;
        public PreprocessorMacro[] TargetSpecificMacros;
        public bool IsDebugConfiguration;
        public BuiltTestBinary[] Tests;
        public MbedUnitTestBuildContext TestBuildContext;
        public int SerialBaudRate;
        public uint FLASHBase;
        public uint RAMBase;
    }
}
