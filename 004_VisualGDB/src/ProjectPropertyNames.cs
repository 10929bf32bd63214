/// <summary>
/// Collects string key names as constants, grouped into four nested static classes for source,
/// framework, project and test properties. Each value is its member name in upper case with
/// underscores between words, so ProjectKeys.ExplicitLocation is "EXPLICIT_LOCATION" and
/// TestKeys.BspAlias is "BSP_ALIAS"; no string appears twice across the groups. The nesting only
/// groups the names, and values carry no group prefix, so ProjectKeys.Id is just "ID". Because
/// these are const, the compiler copies each string into every referencing assembly, so a changed
/// value reaches callers only once they are rebuilt.
/// </summary>
public static class ProjectPropertyNames
{
    public static class SourceKeys
    {
        public const string SourceFile = "SOURCE_FILE";
        public const string ResourceHeader = "RESOURCE_HEADER";
        public const string Section = "SECTION";
        public const string SourceTarget = "SOURCE_TARGET";
    }

    public static class FrameworkKeys
    {
        public const string FrameworkId = "FRAMEWORK_ID";
        public const string FrameworkLocation = "FRAMEWORK_LOCATION";
        public const string FrameworkCaption = "FRAMEWORK_CAPTION";
        public const string FrameworkType = "FRAMEWORK_TYPE";
    }

    public static class ProjectKeys
    {
        public const string Id = "ID";
        public const string Version = "VERSION";
        public const string Mcu = "MCU";
        public const string Root = "ROOT";
        public const string Source = "SOURCE";
        public const string ExplicitLocation = "EXPLICIT_LOCATION";
        public const string ConfigurableProject = "CONFIGURABLE_PROJECT";
        public const string ConfiguratorId = "CONFIGURATOR_ID";
        public const string GeneratedProjectProfile = "GENERATED_PROJECT_PROFILE";
        public const string CoverageEnabled = "COVERAGE_ENABLED";
        public const string TargetsExcludedFromCoverage = "TARGETS_EXCLUDED_FROM_COVERAGE";
        public const string ManagedFrom = "MANAGED_FROM";
        public const string TranslatorId = "TRANSLATOR_ID";
    }

    public static class TestKeys
    {
        public const string BspAlias = "BSP_ALIAS";
        public const string TestFrameworkId = "TEST_FRAMEWORK_ID";
        public const string TestFrameworkName = "TEST_FRAMEWORK_NAME";
        public const string TestFrameworkTarget = "TEST_FRAMEWORK_TARGET";
        public const string IsDummy = "IS_DUMMY";
        public const string ReferencedResources = "REFERENCED_RESOURCES";
        public const string LinkerScript = "LINKER_SCRIPT";
        public const string ExplicitLinkerScript = "EXPLICIT_LINKER_SCRIPT";
    }
}
