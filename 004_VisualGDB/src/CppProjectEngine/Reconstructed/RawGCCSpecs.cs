/*
 * Holds preprocessor macros, include and library directories and forced include files, and saves
 * them to a generated header and reads them back. SaveToVSHeaderFile writes the macros as guarded
 * #define lines inside a block active only under _MSC_VER or a caller-given macro. It then writes
 * each path list as "//"-prefixed lines between fixed begin and end marker comments, passing each
 * path through an optional transformer. LoadFromVSHeaderFile recognises those #define lines and
 * markers, so the marker constants and AutoDirPrefix must match in both methods.
 * AppendRelativeIncludeDirsFromList adds only relative directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using static Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;

namespace CppProjectEngine.Reconstructed
{
	public class RawGCCSpecs
	{
		public List<string> RawIncludeDirs = new List<string>();
		public List<string> RawLibraryPaths = new List<string>();
		public List<string> ForcedIncludeFiles = new List<string>();
		public List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();

		public RawGCCSpecs()
		{
		}

		/// <summary>
		/// Creates a deep copy of the specs object.
		/// </summary>
		/// <param name="specs"></param>
		public RawGCCSpecs(RawGCCSpecs specs)
		{
			// A null source leaves all four lists empty; otherwise each list is a new copy, so
			// adding or removing entries later does not touch the source lists.
			if(specs != null)
			{
				RawIncludeDirs = new List<string>(specs.RawIncludeDirs);
				RawLibraryPaths = new List<string>(specs.RawLibraryPaths);
				PreprocessorMacros = new List<PreprocessorMacro>(specs.PreprocessorMacros);
				ForcedIncludeFiles = new List<string>(specs.ForcedIncludeFiles);
			}
		}

		public const string IncludeDirectoriesBegin = "// --- Include directories begin --- //";
		public const string IncludeDirectoriesEnd = "// --- Include directories end --- //";
		public const string LibraryDirectoriesBegin = "// --- Library directories begin --- //";
		public const string LibraryDirectoriesEnd = "// --- Library directories end --- //";
		public const string ForcedIncludesBegin = "// --- Forced includes begin --- //";
		public const string ForcedIncludesEnd = "// --- Forced includes end --- //";

		static readonly string[] DisabledWarningGroups = new[]{"-Wreserved-id-macro"};

		public void SaveToVSHeaderFile(string fileName, StringTransformer pathTransformation, string codeSenseIdentificationMacro)
		{
			// A null name writes nothing; otherwise File.CreateText creates or overwrites the
			// file.
			if (fileName == null)
				return;

			using (var wr = File.CreateText(fileName))
			{
				wr.WriteLine("/*");
				wr.WriteLine("\tThis file is only used by Coding Assistance tools");
				wr.WriteLine("\tDO NOT INCLUDE THIS FILE FROM YOUR ACTUAL SOURCE FILES.");
				wr.WriteLine("\tThis file lists the preprocessor macros extracted from your GCC.");
				wr.WriteLine("\tIt is needed for Coding Assistance tools to parse other header files correctly.");
				wr.WriteLine("*/");
				wr.WriteLine($"#if defined(_MSC_VER) || defined ({codeSenseIdentificationMacro})");
				wr.WriteLine($"#pragma clang diagnostic push");
				wr.WriteLine($"");
				foreach (var item in DisabledWarningGroups)
					wr.WriteLine($"#pragma clang diagnostic ignored \"{item}\"");
				if (PreprocessorMacros != null)
					foreach (var kv in PreprocessorMacros)
					{
						// Null and whitespace-only keys are skipped.
						if(kv.Key==null)
							continue;
						var trimmed = kv.Key.Trim();
						if (trimmed == "")
							continue;
						// __cplusplus is undefined and then redefined, but only when _MSC_VER is
						// below 1800 or __cplusplus is already defined. The "//" comment line
						// written here is ignored by the loader because it lies outside any
						// directory section.
						if (kv.Key == "__cplusplus")
						{
							wr.WriteLine("//VS2005-2012 treats all files as C++, while VS2013+ can treat C files correctly.");
							wr.WriteLine("#if defined(_MSC_VER) && (_MSC_VER < 1800 || defined(__cplusplus))");
							wr.WriteLine("#undef __cplusplus");
							wr.WriteLine($"#define {kv.Key} {kv.Value}");
							wr.WriteLine("#endif");
						}
						else
						{
							// This macro is defined only when the caller's macro is present; every
							// other macro gets an #ifndef guard, so an existing definition wins.
							if (kv.Key == "__GXX_EXPERIMENTAL_CXX0X__")//VS2015 defines this correctly
								wr.WriteLine($"#if !defined({kv.Key}) && defined({codeSenseIdentificationMacro})");
							else
								wr.WriteLine($"#ifndef {kv.Key}");
							wr.WriteLine($"#define {kv.Key} {kv.Value}");
							wr.WriteLine("#endif");
						}
					}
				wr.WriteLine("#endif");
				// Path sections come after the closing #endif and are only comment lines, so they
				// do not affect compilation; LoadFromVSHeaderFile reads them back.
				if (RawIncludeDirs != null && RawIncludeDirs.Count > 0)
				{
					wr.WriteLine("");
					wr.WriteLine(IncludeDirectoriesBegin);
					foreach (var d in RawIncludeDirs)
						wr.WriteLine(AutoDirPrefix + (pathTransformation == null ? d : pathTransformation(d)));
					wr.WriteLine(IncludeDirectoriesEnd);
					wr.WriteLine("");
				}
				if (RawLibraryPaths != null && RawLibraryPaths.Count > 0)
				{
					wr.WriteLine("");
					wr.WriteLine(LibraryDirectoriesBegin);
					foreach (var d in RawLibraryPaths)
						wr.WriteLine(AutoDirPrefix + (pathTransformation == null ? d : pathTransformation(d)));
					wr.WriteLine(LibraryDirectoriesEnd);
					wr.WriteLine("");
				}
				if (ForcedIncludeFiles != null && ForcedIncludeFiles.Count > 0)
				{
					wr.WriteLine("");
					wr.WriteLine(ForcedIncludesBegin);
					foreach (var d in ForcedIncludeFiles)
						wr.WriteLine(AutoDirPrefix + (pathTransformation == null ? d : pathTransformation(d)));
					wr.WriteLine(ForcedIncludesEnd);
					wr.WriteLine("");
				}

				wr.WriteLine($"#pragma clang diagnostic pop");
			}
		}

		public static RawGCCSpecs LoadFromVSHeaderFile(string fileName, StringTransformer pathTransformation)
		{
			RawGCCSpecs Specs = new RawGCCSpecs();
			// An empty name or a missing file gives empty specs instead of an exception.
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
				return Specs;

			// The list that "//" lines are added to; null outside a begin/end marker pair.
			List<string> last = null;
			using (var rd = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				while (true)
				{
					var line = rd.ReadLine();
					if (line == null)
						break;

					// Branch order matters: the marker constants also start with "//", so they are
					// matched before the AutoDirPrefix test. #define lines are collected wherever
					// they appear, while #undef, #if and other lines are ignored.
					if (line.StartsWith("#define "))
					{
						int end;
						// The name runs from offset 8 to the next space and the value is the rest,
						// so "#define FOO 1" gives FOO and "1", and "#define BAR" gives BAR with
						// an empty value. TrimEnd with an empty array strips trailing whitespace.
						if (-1 != (end = line.IndexOf(' ', 8)))
						{
							var name = line.Substring(8, end - 8).TrimEnd(new char[0]);
							var value = line.Substring(end + 1).TrimEnd(new char[0]);
							Specs.PreprocessorMacros.Add(new PreprocessorMacro { Key = name, Value = value });
						}
						else
						{
							var name = line.Substring(8).TrimEnd(new char[0]);
							Specs.PreprocessorMacros.Add(new PreprocessorMacro { Key = name, Value = "" });
						}
					}
					else if (line == IncludeDirectoriesBegin)
						last = Specs.RawIncludeDirs;
					else if (line == LibraryDirectoriesBegin)
						last = Specs.RawLibraryPaths;
					else if (line == ForcedIncludesBegin)
						last = Specs.ForcedIncludeFiles;
					else if (line == IncludeDirectoriesEnd || line == LibraryDirectoriesEnd || line == ForcedIncludesEnd)
						last = null;
					else if (line.StartsWith(AutoDirPrefix))
					{
						if (last != null)
						{
							// Drops the two-character prefix, trims, then applies the same kind of
							// transformer as SaveToVSHeaderFile.
							var pth = line.Substring(2).Trim();
							if (pathTransformation != null)
								pth = pathTransformation(pth);
							last.Add(pth);
						}
					}
				}
			}
			return Specs;
		}
								
		public const string AutoDirPrefix = "//";

		/// <summary>
		/// Maps one path to another; applied to each path on save and on load.
		/// </summary>
		public delegate string StringTransformer(string orig);

		public void AppendRelativeIncludeDirsFromList(IEnumerable<string> allDirectories)
		{
			if(allDirectories != null)
				foreach (var d in allDirectories)
				{
					if (string.IsNullOrEmpty(d))
						continue;
					// Paths starting with a slash or backslash, or with a drive letter such as
					// "C:", are skipped. For example, "src/inc" is kept, while "/usr/include" and
					// "C:\inc" are not.
					if (d[0] == '/' || d[0] == '\\')
						continue;
					if (d.Length > 1 && d[1] == ':')
						continue;

					// Contains is exact and case-sensitive, so "Inc" and "inc" are both kept,
					// while a repeated "inc" is added once.
					if (!RawIncludeDirs.Contains(d))
						RawIncludeDirs.Add(d);
				}
		}
	}
}
