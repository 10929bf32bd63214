/*
 * Writes a header of symbol names derived from each source file through BuildHelper, skipping the
 * work when an existing header is newer than every source.
 */
using Microsoft.Build.Framework;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class GenerateResourceHeader : Microsoft.Build.Utilities.Task
	{
		[Required]
		public ITaskItem[] Sources { get; set; }
		[Required]
		public string OutputFile { get; set; }

		public override bool Execute()
		{
			try
			{
				// Missing sources only produce a warning and do not force a rebuild, while the
				// first newer source does.
				if (File.Exists(OutputFile))
				{
					bool needsRebuild = false;
					var outputTimestamp = File.GetLastWriteTime(OutputFile);
					foreach (var src in Sources)
					{
						if (!File.Exists(src.ItemSpec))
							Log.LogWarning("Missing " + src.ItemSpec);
						else
						{
							if (File.GetLastWriteTime(src.ItemSpec) > outputTimestamp)
							{
								needsRebuild = true;
								break;
							}
						}
					}
					if (!needsRebuild)
						return true;
				}

				var symbols = new List<string>();
				foreach (var src in Sources)
				{
					symbols.Add(BuildHelper.ExtractBinarySymbolName(src.ItemSpec));
				}

				BuildHelper.GenerateResourceHeader(OutputFile, symbols.ToArray());
				return true;
			}
			catch(Exception ex)
			{
				// A failure deletes any existing header, so the next build cannot treat it as up
				// to date.
				if (File.Exists(OutputFile))
				{
					try { File.Delete(OutputFile); }
					catch { }
				}
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex, false);
				return false;
			}
		}
	}
}
