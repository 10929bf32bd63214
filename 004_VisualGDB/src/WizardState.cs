using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Common;

/// <summary>
/// A backing store for the new project wizard's data
/// </summary>
public class WizardState : CommonWizardState
{
    /// <summary>
    /// The selected import type
    /// </summary>
    public ProjectImportType Kind;

    /// <summary>
    /// The directory containing the imported source tree
    /// </summary>
    public string AlternateDirectory;

    /// <summary>
    /// Additional wizard options
    /// </summary>
    public ProjectWizardOptions Options;

    /// <summary>
    /// The name of the new project
    /// </summary>
    public string ProjectName;

    /// <summary>
    /// The toolchain used by the new project
    /// </summary>
    public ManagedToolchain Toolchain;

    /// <summary>
    /// The directory containing the project sources
    /// </summary>
    public string SourceDirectory
    {
        get
        {
            // For a source-tree import the sources live in AlternateDirectory; every other kind
            // uses the project directory.
            if (Kind == ProjectImportType.ImportAsSourceTree)
                return AlternateDirectory;
            else
                return VSProjectDirectory;
        }
    }

    /// <summary>
    /// Returns the imported source directory if it differs from the VS project directory, otherwise null
    /// </summary>
    public string ExternalDirectory
    {
        get
        {
            // Migrated projects never have an external directory, even if AlternateDirectory is
            // set.
            if (Kind == ProjectImportType.MigrateAsAdvancedWizard)
                return null;
            // The comparison is exact string equality, so paths differing only in case or a
            // trailing separator count as different.
            if (AlternateDirectory == VSProjectDirectory)
                return null;
            return AlternateDirectory;
        }
    }

    /// <summary>
    /// Returns the path of <see cref="ExternalDirectory"/> relative to the VS project directory
    /// </summary>
    public string RelativeDirectory
    {
        get
        {
            string src = ExternalDirectory;
            // Null passes through, so callers get null whenever sources sit in the project
            // directory.
            if (src == null)
                return src;
            return NativePath.GetRelativePath2(VSProjectDirectory, src, false);
        }
    }
}
