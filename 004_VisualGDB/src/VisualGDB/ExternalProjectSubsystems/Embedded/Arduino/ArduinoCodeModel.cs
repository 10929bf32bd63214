namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// The code model of an Arduino sketch as the code-model query writes it (CodeModel.json in the
    /// build directory): how the sketch, the core and each library were compiled, the linker
    /// command line and the build properties of the board.
    /// </summary>
    public class ArduinoCodeModel
    {
        public Library Sketch;
        public Library Core;
        public Library[] Libraries;
        public string LinkerCommandLine;
        public KeyValue[] BuildProperties;

        /// <summary>
        /// The prototypes generated for the functions of the sketch files.
        /// </summary>
        public GeneratedPrototype[] Prototypes;

        /// <summary>
        /// The headers that the known libraries provide, for #include suggestions in sketch files.
        /// </summary>
        public KnownHeader[] KnownHeaders;

        public class GeneratedPrototype
        {
            public string Prototype;
        }

        /// <summary>
        /// A header file name and the directories of the libraries that hold it.
        /// </summary>
        public class KnownHeader
        {
            public string Name;
            public string[] LibraryDirectories;
        }

        /// <summary>
        /// One compiler run: the compiler, the file it compiled, the object file it wrote and its
        /// arguments.
        /// </summary>
        public class GCCInvocation
        {
            public string GCC;
            public string InputFile;
            public string ObjectFile;
            public string[] Arguments;
        }

        /// <summary>
        /// Code compiled from one directory (the sketch, the board's core or a library), with the
        /// archive it was packed into, if any.
        /// </summary>
        public class Library
        {
            public string Name;
            public string SourceDirectory;
            public string ArchiveFile;
            /// <summary>
            /// Where the library's library.properties file is (or would be).
            /// </summary>
            public string ExpectedPropertiesFile;
            public GCCInvocation[] Invocations;
        }

        public class KeyValue
        {
            public string Key;
            public string Value;
        }

        /// <summary>
        /// A library as the sketch's #include lines refer to it: its folder and the folder that
        /// holds its headers.
        /// </summary>
        public class BasicKnownLibrary
        {
            public string Folder;
            public string SrcFolder;
        }
    }
}
