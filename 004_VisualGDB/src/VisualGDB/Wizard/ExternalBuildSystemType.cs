/*
 * Enumerates the external build system kinds and the languages a template can target.
 */
using VisualGDBProjectHelpers;
using System.Windows;

namespace VisualGDB.Wizard
{
    public enum ExternalBuildSystemType
    {
        Unknown, Make, QMake, CMake, None
    }

    public enum TemplateLanguage
    {
        Both, C, Cpp
    }
}
