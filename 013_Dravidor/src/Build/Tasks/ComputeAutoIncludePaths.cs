/*
 * Derives include directories from header items: the directory part of each header's path becomes
 * one include path, duplicates collapse, and the sorted list is exposed as the output
 * ComputedIncludePaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Resources;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace Dravidor.Build.Tasks
{
	public class ComputeAutoIncludePaths : Microsoft.Build.Utilities.Task
	{
		public ITaskItem[] HeaderFiles { get; set; }
		[Microsoft.Build.Framework.Output]
		public string[] ComputedIncludePaths { get; set; }

		[Microsoft.Build.Framework.Required]
		public string VisualGDBSettingsFile { get; set; } = null;

		[Microsoft.Build.Framework.Required]
		public string TargetPath { get; set; } = null;

		public bool IsRemoteBuild { get; set; } = false;

		public override bool Execute()
		{
			try
			{
                // The set uses the default case-sensitive comparer, so "Inc" and "inc" stay as
                // separate entries even though the sort below ignores case.
                HashSet<string> includePaths = new HashSet<string>();

                // A null HeaderFiles counts as empty and gives an empty output array.
                foreach (var headerFile in HeaderFiles ?? new ITaskItem[0])
                {
                    string path = headerFile.ItemSpec;
                    if (path == null)
                        continue;

                    // Both separator styles are accepted: "inc\sub/a.h" gives "inc\sub", and a
                    // bare "a.h" with no separator maps to ".".
                    int sep = path.LastIndexOfAny(new[] { '\\', '/' });
                    if (sep == -1)
                        includePaths.Add(".");
                    else
                        includePaths.Add(path.Substring(0, sep));
                }

                ComputedIncludePaths = includePaths.OrderBy(p => p.ToLower()).ToArray();

                // When HeaderFiles is null the header count interpolates as an empty string.
                Log.LogMessage(MessageImportance.Low, $"Automatically derived {includePaths.Count} include paths from {HeaderFiles?.Length} header files.");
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
