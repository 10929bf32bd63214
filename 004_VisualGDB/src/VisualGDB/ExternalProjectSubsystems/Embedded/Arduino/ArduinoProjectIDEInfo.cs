using BSPEngine;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// What an Arduino project tells the IDE about a board's build: the build properties of the
    /// board, the toolchain kind where it is not GNU, the directory of the board's gdb where the
    /// properties name one, and the directory of the SPIFFS image tool.
    /// </summary>
    public class ArduinoProjectIDEInfo : ExternalEmbeddedSpecificIDEInfo
    {
        public PropertyDictionary ArduinoVariables;
        public ToolchainSubtype ToolchainSubtype;
        public string ExplicitGDBDirectory;
        public string MKSPIFFSDirectory;
    }
}
