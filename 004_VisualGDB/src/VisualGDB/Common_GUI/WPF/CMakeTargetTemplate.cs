/*
 * Turns a CMake target template into files to create. Each listed source and extra template file
 * is read from Directory. Every "$$TARGETNAME$$" in its relative path and its text is replaced by
 * the item's final name, sanitized as an identifier, and the result is queued for the caller to
 * write.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF
{
    public class CMakeTargetTemplate
    {
        public string Name;
        public string FileNameBase;
        public string CMakeStatementTemplate;
        public string[] SourceFileTemplates;
        public string[] ExtraFileTemplates;
        public string Icon;
        public string[] Dependencies;

        /// <summary>
        /// Excluded from XML serialization, so it must be set after loading and before Expand,
        /// which resolves every template path against it.
        /// </summary>
        [XmlIgnore] public string Directory;

        internal IEnumerable<QueuedFile> Expand(AddNewProjectItemWindow.RunResult result)
        {
            var targetName = NativePath.SanitizeName(result.FinalName, NativePath.SanitizeOptions.Identifier);
            return SourceFileTemplates.EnsureNotNull().Concat(ExtraFileTemplates.EnsureNotNull()).ArraySelect(
                f =>
                {
                    var path = System.IO.Path.Combine(Directory, f);
                    // A missing template throws with its full path, so no files are produced.
                    if(!File.Exists(path))
                        throw new FileNotFoundException(path);

                    var res = File.ReadAllText(path);
                    // For example "$$TARGETNAME$$.cpp" with the sanitized name "MyLib" becomes
                    // "MyLib.cpp". The relative path, not the combined one, is queued.
                    return new QueuedFile(f.Replace("$$TARGETNAME$$", targetName), res.Replace("$$TARGETNAME$$", targetName));
                });
        }

        /// <summary>
        /// A file to create for a new item: its name (relative to the item's location) and its
        /// text.
        /// </summary>
        public class QueuedFile
        {
            public readonly string Name;
            public readonly string Contents;

            public QueuedFile(string name, string contents)
            {
                Name = name;
                Contents = contents;
            }
        }
    }
}
