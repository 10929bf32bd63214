using Dravidor;
using ZalmeZa.Parsing.SemanticOutline;
using System.Xml.Serialization;
using Dravidor.Logic;
using Dravidor.Configuration;
using Dravidor.Utils;
using VendorSDKManager.Backend.ESP32;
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
        public SerializableCompiledRegex Message;
        public SerializableCompiledRegex GenericMessage;


        public SerializableCompiledRegex MessageLine;
        public SerializableCompiledRegex CallStackStart;
        public SerializableCompiledRegex CallStackEntry;
        public SerializableCompiledRegex SeeAlso;


        public SerializableCompiledRegex BuildingSingleFile;
        /// <summary>
        /// Null, not empty, in a default instance, so callers must check before iterating.
        /// </summary>
        public CMakeToolchainDetectionVariable[] ToolchainDetectionVariables;
    }
}
