using System.IO;
using BSPEngine;

namespace CppEngine
{
    /// <summary>
    /// Tuning data of the code engine: the compiler flags that reach the parser, the known clang
    /// targets and the smart pointer/allocator names, read from ClangEngineTuningInfo.xml in the
    /// install directory (or in the given directory).
    /// </summary>
    public class ClangEngineTuningInfo
    {
        public const string FileName = "ClangEngineTuningInfo.xml";

        public string[] RelevantCFLAGS;
        public string[] RelevantCFLAGSWithArg;
        public string[] RelevantCFLAGPrefixes;
        public LanguageStandardSubstitutionRule[] LanguageStandardSubstitutions;
        public KnownTarget[] KnownTargets;
        public string[] SmartPointers;
        public string[] Allocators;
        public string[] Deallocators;

        public class KnownTarget
        {
            public string ID;
            public string[] ExpectedMacros;
            public AdditionalFlag[] AdditionalFlags;
        }

        public class AdditionalFlag
        {
            public string Flag;
        }

        /// <summary>
        /// A missing file gives an instance without flags, targets or pointer names.
        /// </summary>
        public static ClangEngineTuningInfo Load(string baseDir = null)
        {
            string path = Path.Combine(baseDir ?? AppHost.InstallDirectory, FileName);
            ClangEngineTuningInfo info = File.Exists(path) ? XmlTools.LoadObject<ClangEngineTuningInfo>(path) : new ClangEngineTuningInfo();
            info.KnownTargets = info.KnownTargets ?? new KnownTarget[0];
            return info;
        }
    }
}
