using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;

namespace VisualGDB.Android.Frameworks
{
	/// <summary>
	/// The Android frameworks installed in a folder (the Android settings' FrameworksDir): each in a
	/// subfolder with its definition file (an AndroidFramework in XML).
	/// </summary>
	public class AndroidFrameworkCatalog
	{
		/// <summary>
		/// Null or empty when no framework folder has been set.
		/// </summary>
		public readonly string Directory;

		public AndroidFrameworkCatalog(string directory)
		{
			Directory = directory;
		}

		/// <summary>
		/// The frameworks whose definition files can be read; a file that is no framework
		/// definition is skipped. None without a folder.
		/// </summary>
		public AndroidFramework[] GetFrameworks()
		{
			var result = new List<AndroidFramework>();
			if (string.IsNullOrEmpty(Directory) || !System.IO.Directory.Exists(Directory))
				return result.ToArray();

			foreach (string subdirectory in System.IO.Directory.GetDirectories(Directory))
			{
				foreach (string file in System.IO.Directory.GetFiles(subdirectory, "*.xml"))
				{
					try
					{
						var framework = XmlTools.LoadObject<AndroidFramework>(file);
						if (framework?.UniqueID == null)
							continue;
						framework.XMLFilePath = file;
						result.Add(framework);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "Failed to load the Android framework definition " + file);
					}
				}
			}
			return result.ToArray();
		}
	}
}
