/*
 * Holds the regexes for reading CMake output: located and generic messages with their severity,
 * call stack starts and entries, see-also file references, message lines and single-file build
 * lines. It also lists the variables used for toolchain detection, each paired with the suffix of
 * its executable.
 */
using Dravidor;
using ZalmeZa.Parsing.SemanticOutline;
using System.Xml.Serialization;
using MeldeTia;

namespace ZalmeZa.Tools
{
    public struct CMakeToolchainDetectionVariable
    {
        public string VariableName;
        public string ExeSuffix;
    }


    public struct CMakeRegexes
    {
        /// <summary>
        /// 1 severity, 3 file, 4 line, 5 command.
        /// </summary>
        public SerializableRegex Message;
        /// <summary>
        /// 1 severity, 3 text.
        /// </summary>
        public SerializableRegex GenericMessage;


        public SerializableRegex MessageLine;
        public SerializableRegex CallStackStart;
        /// <summary>
        /// 1 file, 2 line, 3 command.
        /// </summary>
        public SerializableRegex CallStackEntry;
        /// <summary>
        /// 1 file.
        /// </summary>
        public SerializableRegex SeeAlso;


        public SerializableRegex BuildingSingleFile;
        public CMakeToolchainDetectionVariable[] ToolchainDetectionVariables;
    }
}
