using System;
using System.IO;
using System.Text;

namespace VisualGDB.MSBuild
{
	/// <summary>
	/// Build steps that the MSBuild tasks (part 013) and the command-line program share.
	/// </summary>
	public class BuildHelper
	{
		/// <summary>
		/// Loads the assemblies that the core refers to, so that the types a build step touches
		/// later resolve from the core's folder. A load failure is thrown only when asked to.
		/// </summary>
		public static void EnsureRelevantAssembliesAreLoaded(bool throwOnFailure)
		{
			foreach (var name in typeof(BuildHelper).Assembly.GetReferencedAssemblies())
			{
				try
				{
					AppDomain.CurrentDomain.Load(name);
				}
				catch
				{
					if (throwOnFailure)
						throw;
				}
			}
		}

		/// <summary>
		/// The name that the linker gives to a file embedded as a binary resource: "_binary_"
		/// followed by the file name with every character other than a letter or digit replaced
		/// by '_' ("logo.png" gives "_binary_logo_png"); the data lies between the symbols with
		/// the "_start" and "_end" suffixes.
		/// </summary>
		public static string ExtractBinarySymbolName(string resourceFile)
		{
			var sb = new StringBuilder("_binary_");
			foreach (char c in Path.GetFileName(resourceFile))
				sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
			return sb.ToString();
		}

		/// <summary>
		/// Writes a C/C++ header that declares the start and end symbols of each embedded binary
		/// resource.
		/// </summary>
		public static void GenerateResourceHeader(string outputFile, string[] symbols)
		{
			var sb = new StringBuilder();
			sb.AppendLine("#pragma once");
			sb.AppendLine();
			sb.AppendLine("#ifdef __cplusplus");
			sb.AppendLine("extern \"C\" {");
			sb.AppendLine("#endif");
			sb.AppendLine();
			foreach (var symbol in symbols)
			{
				if (string.IsNullOrWhiteSpace(symbol))
					continue;
				sb.AppendLine(string.Format("extern const char {0}_start[];", symbol.Trim()));
				sb.AppendLine(string.Format("extern const char {0}_end[];", symbol.Trim()));
			}
			sb.AppendLine();
			sb.AppendLine("#ifdef __cplusplus");
			sb.AppendLine("}");
			sb.AppendLine("#endif");

			string dir = Path.GetDirectoryName(Path.GetFullPath(outputFile));
			Directory.CreateDirectory(dir);
			File.WriteAllText(outputFile, sb.ToString());
		}
	}
}
