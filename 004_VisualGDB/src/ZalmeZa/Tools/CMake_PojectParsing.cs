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


    /// <summary>
    /// Plain struct of parser settings; copying it copies every field.
    /// </summary>
    public struct CMakeRegexes
    {
        public SerializableRegex Message;
        public SerializableRegex GenericMessage;


        public SerializableRegex MessageLine;
        public SerializableRegex CallStackStart;
        public SerializableRegex CallStackEntry;
        public SerializableRegex SeeAlso;


        public SerializableRegex BuildingSingleFile;
        /// <summary>
        /// Null, not empty, in a default instance, so callers must check before iterating.
        /// </summary>
        public CMakeToolchainDetectionVariable[] ToolchainDetectionVariables;
    }
}
