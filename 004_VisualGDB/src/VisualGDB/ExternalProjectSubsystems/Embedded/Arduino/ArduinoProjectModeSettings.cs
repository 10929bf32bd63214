using System.Collections.Generic;
using VisualGDB.Backend.AdvancedProjectHelpers;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// The sketch layout of an Arduino project: the sketch files (paths relative to
    /// SketchSubdirectory of the project directory) grouped in virtual folders, the main sketch,
    /// and the other files of the project (paths relative to the project directory).
    /// </summary>
    public class ArduinoProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        /// <summary>
        /// Empty: the sketches are in the project directory itself.
        /// </summary>
        public string SketchSubdirectory = "";
        /// <summary>
        /// Null: the first of the sketch files is the main one.
        /// </summary>
        public string MainSketchFile;
        public VirtualSourceFolder RootSketchFolder = new VirtualSourceFolder();
        public List<string> OtherFiles = new List<string>();

        /// <summary>
        /// The sketch files of RootSketchFolder and of all its subfolders, the root's own files first.
        /// </summary>
        public IEnumerable<string> GetAllSketchFiles()
        {
            if (RootSketchFolder == null)
                yield break;

            var folders = new Queue<VirtualSourceFolder>();
            folders.Enqueue(RootSketchFolder);
            while (folders.Count > 0)
            {
                var folder = folders.Dequeue();
                if (folder.Files != null)
                    foreach (var file in folder.Files)
                        yield return file;
                if (folder.Subfolders != null)
                    foreach (var sub in folder.Subfolders)
                        if (sub != null)
                            folders.Enqueue(sub);
            }
        }
    }
}
