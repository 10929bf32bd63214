/*
 * Bundles the advanced wizard settings: imported include directories with a refetch flag, the GDB
 * startup and advanced GDB settings, and an alternative source directory mapping.
 */
using System.Collections.Generic;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Common
{
    public struct CommonAdvancedSettings
    {
        /// <summary>
        /// List is a reference type, so this field is null in a default instance until a list is
        /// assigned.
        /// </summary>
        public List<string> ImportedIncludeDirectories;
        public bool RefetchIncludeDirs;
        public GDBStartup GDBStartup;
        public GDBController.GDBSettings AdvancedGDBSettings;
        public SourceDirMapping AlternativeSourceDirMapping;
    }
}
