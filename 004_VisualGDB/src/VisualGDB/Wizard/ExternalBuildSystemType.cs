using ZalmeZa.Misc;
using ZalmeZa.Extensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Common;
using ZalmeZa.GUI.Wpf;
using ZalmeZa.GUI.Common;
using ZalmeZa.GUI.Portable;
using ZalmeZa.Linux;
using System.Windows;
using VisualGDB.Build.Semihosting;
using Microsoft.Extensions.Options;
using ZalmeZa.Licensing.Client;
using VisualGDB.GUI.Wpf.Wizards.Linux;
using ZalmeZa.Shared;
using VisualGDB.Backend.Embedded.WslBasedToolchains;

namespace VisualGDB.Wizard
{
    public enum ExternalBuildSystemType
    {
        /// <summary>
        /// Unknown is zero and is distinct from None.
        /// </summary>
        Unknown, Make, QMake, CMake, None
    }

    public enum TemplateLanguage
    {
        /// <summary>
        /// Both is zero, so it is the default language.
        /// </summary>
        Both, C, Cpp
    }
}
