/*
 * The values are compile-time constants, so any assembly that reads them holds its own copy and
 * must be rebuilt to pick up a change.
 */
namespace CppProjectEngine.Settings
{
    /// <summary>
    /// Default limits of the global symbol cache (see CppLanguageServiceSettings.IndexingSettings.GlobalCacheSettings).
    /// </summary>
    public static class GlobalCacheDefaults
    {
        public const int MinValidFileFractionPerChunk = 25;
        public const int MinCoverageForFirstChunk = 10;
        public const int MinFilesInLinkedChunk = 100;
        public const int DefinitionLinkerMemorySoftLimitMB = 512;
        public const bool EnableMultithreadedParsing = true;
        public const int MaxParseThreads = 16;
        public const int MultiThreadParserMemoryLimit = 1536;
    }
}
