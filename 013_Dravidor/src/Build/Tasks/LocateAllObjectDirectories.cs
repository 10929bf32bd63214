/*
 * Uses the base class's ComputeObjectFilePath to find where each source's object file would go,
 * and outputs each distinct directory once without compiling anything.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class LocateAllObjectDirectories : TaskProducingObjectFiles
	{
		protected override string ToolName => "gcc";

		[Output]
		public ITaskItem[] ObjectDirectories { get; set; }

		public override bool Execute()
		{
			try
			{
				// The set collapses sources that share an object directory into one item.
				var outputFileDirs = new HashSet<string>();
				foreach (var inputFile in Sources)
				{
					var localPath = inputFile.ItemSpec;
					var objFile = ComputeObjectFilePath(inputFile, localPath, localPath);
					outputFileDirs.Add(Path.GetDirectoryName(objFile));
				}

				ObjectDirectories = outputFileDirs.Select(d => new TaskItem(d)).ToArray();
				return true;
			}
			catch (Exception ex)
			{
				Log.LogErrorFromException(ex);
				return false;
			}
		}

		/// <summary>
		/// Execute never reaches this path, so it only throws.
		/// </summary>
		protected override void DoExecuteOrThrow(string tool) => throw new NotSupportedException();
	}
}
