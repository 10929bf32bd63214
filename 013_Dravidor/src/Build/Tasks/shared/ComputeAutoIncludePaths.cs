/*
 * Derives include directories from the paths of header items. Each header contributes the text
 * before its last slash or backslash, or "." when the path has no separator. The directories are
 * deduplicated, sorted and published through the output property, and a count is logged at low
 * importance.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VisualGDB.MSBuild;

namespace Dravidor.build.tasks.shared
{
    public class ComputeAutoIncludePaths : Microsoft.Build.Utilities.Task
    {
        [Output]
        public string[] ComputedIncludePaths { get; set; }

        public ITaskItem[] HeaderFiles { get; set; }

        [Required]
        public string VisualGDBSettingsFile { get; set; }

        [Required]
        public string TargetPath { get; set; }

        public bool IsRemoteBuild { get; set; }

        public override bool Execute()
        {
            try
            {
                // Duplicates are removed by exact string match, so "Inc" and "inc" remain two
                // entries.
                HashSet<string> paths = new HashSet<string>();
                // A missing HeaderFiles list is treated as empty, which yields an empty output
                // array.
                foreach (var h in HeaderFiles ?? new ITaskItem[0])
                {
                    string p = h.ItemSpec;
                    if (p == null)
                        continue;
                    // Both separators count, so "src\\drv/uart.h" gives "src\\drv" and "main.h"
                    // gives ".".
                    var i = p.LastIndexOfAny(new[] { '\\', '/' });
                    if (i == -1)
                        paths.Add(".");
                    else
                        paths.Add(p.Substring(0, i));
                }

                // Lower-casing affects only the sort key; the stored paths keep their case, and
                // the order no longer depends on item order.
                this.ComputedIncludePaths = paths.OrderBy(p => p.ToLower()).ToArray();
                Log.LogMessage(MessageImportance.Low, $"Automatically derived {paths.Count} include paths from {HeaderFiles?.Length} header files.");
                return true;
            }
            catch(Exception ex)
            {
                Log.LogErrorFromException(ex);
                return false;
            }
        }
    }
}
