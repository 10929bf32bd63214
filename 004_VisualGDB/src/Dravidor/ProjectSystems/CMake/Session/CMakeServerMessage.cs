namespace Dravidor.ProjectSystems.CMake.Session
{
	/// <summary>
	/// Messages of the CMake server protocol (CMake 3.7 to 3.19). The lowercase field names match
	/// the keys of the JSON the server sends, so JsonSerialization fills them by name.
	/// </summary>
	public static class CMakeServerMessage
	{
		public static class Reply
		{
			/// <summary>
			/// The reply to a "codemodel" request: configurations, each with the projects and their
			/// targets.
			/// </summary>
			public class CMakeServerCodeModel
			{
				public class BacktraceEntry
				{
					public string path;
					public int lineNumber;
					public string name;
				}

				public class RelatedStatement
				{
					public string statementType;
					public BacktraceEntry[] backtrace;
				}

				public class CrossReferences
				{
					public BacktraceEntry[] backtrace;
					public RelatedStatement[] relatedStatements;
				}

				public struct IncludePath
				{
					public string path;
					public bool isSystem;
				}

				public class FileGroup
				{
					public string language;
					public string compileFlags;
					public string[] defines;
					public IncludePath[] includePath;
					public string[] sources;
					public bool isGenerated;
				}

				public class Target
				{
					public string name;
					public string fullName;
					public string type;
					public string sourceDirectory;
					public string buildDirectory;
					public string[] artifacts;
					public string linkerLanguage;
					public string linkFlags;
					public string linkLanguageFlags;
					public string linkLibraries;
					public string sysroot;
					public FileGroup[] fileGroups;
					public CrossReferences crossReferences;
				}

				public class Project
				{
					public string name;
					public string sourceDirectory;
					public string buildDirectory;
					public Target[] targets;
				}

				public class Configuration
				{
					public string name;
					public Project[] projects;
				}

				public Configuration[] configurations;

				/// <summary>
				/// The JSON text the reply was read from, kept so that it can be cached as it came.
				/// </summary>
				[IgnoreField]
				public string OriginalText;

				internal ProjectModel2 ToExtendedCodeModel(GenerationOptions options)
				{
					return new ProjectModel2(this, options);
				}
			}

			/// <summary>
			/// The reply to a "cmakeInputs" request: the CMake files the build reads.
			/// </summary>
			public class BuildFiles
			{
				public class Group
				{
					public bool isCMake;
					public bool isTemporary;
					public string[] sources;
				}

				public string sourceDirectory;
				public string buildDirectory;
				public Group[] buildFiles;

				[IgnoreField]
				public string OriginalText;
			}

			/// <summary>
			/// The reply to a "cache" request: the entries of CMakeCache.txt.
			/// </summary>
			public class Cache
			{
				public class EntryProperties
				{
					public string ADVANCED;
					public string HELPSTRING;
				}

				public struct Entry
				{
					public string key;
					public string type;
					public string value;
					public EntryProperties properties;
				}

				public Entry[] cache;

				[IgnoreField]
				public string OriginalText;
			}
		}
	}
}
