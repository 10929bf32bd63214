/// <summary>
/// What the pages of the Android new-project wizard share: the manifest of the chosen project
/// source (z) and whether the project is built with CMake (c2), both set by ProjectSourcePage and
/// read by the platform page.
/// </summary>
internal class WizardContext
{
    public ProjectSourcePage.ManifestProject z;
    public bool c2;
}
