/*
 * Holds three serialized file stores for guideline, technique and quick-edit template sheets, each
 * bound to a fixed XML file name inside one directory.
 */
using ObroVex.Augmentations;
using System.IO;

/// <summary>
/// A default instance of this struct has all three stores null; only the constructor sets them.
/// </summary>
public struct AISheetSet
{
    public const string GuidelinesFileName = "AIGuidelines.xml";

    public SerializedFileStore<AIGuidelineSheet> Guidelines;

    public const string TechniquesFileName = "AITechniques.xml";

    public SerializedFileStore<AITechniqueSheet> Techniques;

    public const string EditTemplatesFileName = "AIEditTemplates.xml";

    public SerializedFileStore<AIQuickEditTemplateSheet> QuickEditTemplates;

    public AISheetSet(string path)
    {
        // Path.Combine joins the directory and file name, so a path of "data" gives "data", the
        // platform separator, then "AIGuidelines.xml".
        Guidelines = new SerializedFileStore<AIGuidelineSheet>(Path.Combine(path, GuidelinesFileName), ReadOptions.RecoverFromCorruption);
        Techniques = new SerializedFileStore<AITechniqueSheet>(Path.Combine(path, TechniquesFileName), ReadOptions.RecoverFromCorruption);
        QuickEditTemplates = new SerializedFileStore<AIQuickEditTemplateSheet>(Path.Combine(path, EditTemplatesFileName), ReadOptions.RecoverFromCorruption);
    }
}
