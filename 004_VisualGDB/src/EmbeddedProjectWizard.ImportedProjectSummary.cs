/*
 * Summarizes an importable location for the wizard and keeps the matched sample and its detection
 * result alongside it.
 */
using GardaTec.Abstractions;

public partial class EmbeddedProjectWizard
{
    public class ImportedProjectSummary : ImportableLocationSummary
    {
        public readonly BspEngine MatchedProject;
        public readonly ProjectMatchResult MatchResult;

        /// <summary>
        /// A non-null sample passes 2000 to the base summary instead of 1000.
        /// </summary>
        public ImportedProjectSummary(string baseName, string projectFileSuffix, BspEngine sample, ProjectMatchResult detectionResult)
            : base(baseName, projectFileSuffix, sample != null ? 2000 : 1000)
        {
            MatchedProject = sample;
            MatchResult = detectionResult;
        }
    }
}
