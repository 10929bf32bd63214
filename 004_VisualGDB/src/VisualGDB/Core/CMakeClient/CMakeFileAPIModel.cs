/*
 * Plain data shapes for CMake's reply files. They cover an index that points at further reply
 * files, a code model of configurations, directories, projects and targets, full per-target build
 * data, the input-file list and the cache entries. Objects refer to each other by integer
 * positions in sibling arrays and by jsonFile names, not by references.
 * Configuration.LoadedTargets holds full Target objects beside the summary targets. Exceptions
 * tied to loading sit in the internal LoadError fields, and a code model becomes a ProjectModel2
 * through ToExtendedCodeModel.
 */
using System.Collections.Generic;
using CppEngine;
using Dravidor.PropertyEngine;
using System;
using System.IO;
using MeldeTia;

namespace VisualGDB.Core.CMakeClient
{
    public static class CMakeFileAPIModel
    {
        /// <summary>
        /// A two-part version number, shared by index entries, the code model, the input-file list
        /// and the cache.
        /// </summary>
        public struct SimpleVersion
        {
            public int major, minor;
        }

        /// <summary>
        /// Top-level reply: CMake's own paths, generator and version, the list of produced objects,
        /// and replies keyed by string.
        /// </summary>
        public class Index
        {
            public struct CMakePathsInfo
            {
                public string cmake;
                public string cpack;
                public string ctest;
                public string root;
            }

            public struct CMakeGeneratorInfo
            {
                public string name;
            }

            public struct CMakeVersion
            {
                public int major;
                public int minor;
                public int patch;
                public string suffix;
                public bool isDirty;

                /// <summary>
                /// The @ prefix lets the field use the keyword string as its name; it holds the
                /// full version text beside the split numbers.
                /// </summary>
                public string @string;
            }

            public struct CMakeInfo
            {
                public CMakePathsInfo paths;
                public CMakeGeneratorInfo generator;
                public CMakeVersion version;
            }

            public struct CMakeObject
            {
                public string kind;
                public SimpleVersion Version;
                /// <summary>
                /// Names the separate file that holds this object's content.
                /// </summary>
                public string jsonFile;
            }

            public struct CMakeReply
            {
                public string kind;
                public SimpleVersion Version;
                public string jsonFile;
            }

            public CMakeInfo cmake;
            public CMakeObject[] objects;
            /// <summary>
            /// Starts as an empty dictionary, so it is non-null until something assigns over it.
            /// </summary>
            public Dictionary<string, CMakeReply> reply = new Dictionary<string, CMakeReply>();
        }

        /// <summary>
        /// One code model: source and build roots plus one Configuration per build configuration,
        /// each with its own directory, project and target arrays.
        /// </summary>
        public class CodeModel
        {
            public struct CodeModelPaths
            {
                public string source;
                public string build;
            }

            /// <summary>
            /// A directory node; projectIndex, childIndexes and targetIndexes hold positions in the
            /// same configuration's projects, directories and targets arrays.
            /// </summary>
            public struct Directory
            {
                public string source;
                public string build;
                public int projectIndex;
                public int[] childIndexes;
                public int[] targetIndexes;

                /// <summary>
                /// Prints as source =&gt; build, for example "/src/app =&gt; /build/app".
                /// </summary>
                public override string ToString()
                {
                    return source + " => " + build;
                }
            }

            public struct Project
            {
                public string name;
                public int[] directoryIndexes;
                public int[] targetIndexes;

                public override string ToString()
                {
                    return name;
                }
            }

            public struct Configuration
            {
                public string name;
                public Directory[] directories;
                public Project[] projects;
                public Target[] targets;

                /// <summary>
                /// Full Target objects, as opposed to the summary entries in targets; being
                /// internal, it is visible only inside this assembly.
                /// </summary>
                internal CMakeFileAPIModel.Target[] LoadedTargets;

                public override string ToString()
                {
                    return name;
                }
            }

            public string kind;
            public SimpleVersion version;
            public CodeModelPaths paths;
            public Configuration[] configurations;
            /// <summary>
            /// Internal slot for an exception tied to loading this model; it is null when nothing
            /// has been stored.
            /// </summary>
            internal Exception LoadError;

            /// <summary>
            /// Summary entry for a target: its name and id, the positions of its directory and
            /// project, and the file that holds its full description.
            /// </summary>
            public class Target
            {
                public string name;
                public string id;
                public int directoryIndex;
                public string jsonFile;
                public int projectIndex;
            }

            /// <summary>
            /// Builds a new ProjectModel2 on every call with no caching, so repeated calls return
            /// separate instances.
            /// </summary>
            internal ProjectModel2 ToExtendedCodeModel(GenerationOptions translationSettings)
            {
                return new ProjectModel2(this, translationSettings);
            }

        }

        /// <summary>
        /// Fields shared by every target description: identity, type, paths, dependencies, link
        /// data and the backtrace graph; Target adds the artifact, compile-group, source-group and
        /// source arrays.
        /// </summary>
        public class TargetBase
        {
            public struct SysrootInfo
            {
                public string path;

                public override string ToString()
                {
                    return path;
                }
            }

            public struct Artifact
            {
                public string path;
            }

            /// <summary>
            /// One piece of a compile or link command, with an int backtrace link and a role string
            /// that tags the piece.
            /// </summary>
            public struct CommandFragment
            {
                public string fragment;
                public int backtrace;
                public string role;
            }

            /// <summary>
            /// Compile settings shared by a group of sources: command fragments, defines, include
            /// paths and language.
            /// </summary>
            public class CompileGroupBase
            {
                public struct Define
                {
                    public string define;
                    public int backtrace;
                }

                public struct Include
                {
                    public string path;
                    public int backtrace;
                    public bool isSystem;
                }

                public CommandFragment[] compileCommandFragments;
                public CommandFragment[] traceableCompileCommandFragments;

                public Define[] defines;

                public Include[] includes;
                public string language;
            }

            /// <summary>
            /// Adds the sources that use these settings, as positions in Target.sources.
            /// </summary>
            public class CompileGroup : CompileGroupBase
            {
                public int[] sourceIndexes;

            }

            public struct Dependency
            {
                public string id;
                public int backtrace;
            }

            public struct LinkInfo
            {
                public SysrootInfo sysroot;
                public CommandFragment[] commandFragments;
                public CommandFragment[] traceableCommandFragments;

                public string language;
            }

            public struct Paths
            {
                public string source;
                public string build;
            }

            public struct Source
            {
                public string path;
                public bool isGenerated;
                public int sourceGroupIndex;
                /// <summary>
                /// Nullable, so a source may belong to no compile group; check HasValue before
                /// indexing compileGroups.
                /// </summary>
                public int? compileGroupIndex;
                public int backtrace;
            }

            public struct SourceGroup
            {
                public string name;
                public int[] sourceIndexes;
            }

            public string name;

            public string nameOnDisk;

            public string id;

            public string type;

            public Paths paths;

            public int backtrace;

            public Dependency[] dependencies;

            public LinkInfo link;

            /// <summary>
            /// A struct field, so it is never null itself, though its arrays can be.
            /// </summary>
            public BacktraceGraph backtraceGraph;

            /// <summary>
            /// Internal exception slot for loading this target; it is null when unset.
            /// </summary>
            internal Exception LoadError;

            /// <summary>
            /// Prints the id, so ToString returns null when id is unset.
            /// </summary>
            public override string ToString()
            {
                return id;
            }

            public struct BacktraceGraph
            {
                public struct Node
                {
                    /// <summary>
                    /// One call-site record; ExpandNode reads file, command and line but never
                    /// parent.
                    /// </summary>
                    public int file, command, line, parent;
                }

                public string[] commands;
                public string[] files;
                public Node[] nodes;

                internal TargetBacktraceEntry ExpandNode(int i, string optionalBaseDirectory)
                {
                    var result = new TargetBacktraceEntry();
                    if (nodes != null && i >= 0 && i < nodes.Length)
                    {
                        result.LineNumber = nodes[i].line;
                        if (commands != null && nodes[i].command >= 0 && nodes[i].command < commands.Length)
                            result.StatementName = commands[nodes[i].command];
                        if (files != null && nodes[i].file >= 0 && nodes[i].file < files.Length)
                            result.RawFilePath = PathUtil2.Combine(optionalBaseDirectory, files[nodes[i].file]);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// A full target description: the shared fields plus artifacts, compile groups, source
        /// groups and sources, which refer to each other by array positions.
        /// </summary>
        public class Target : TargetBase
        {
            public Artifact[] artifacts;
            public CompileGroup[] compileGroups;
            public SourceGroup[] sourceGroups;
            public Source[] sources;
        }

        /// <summary>
        /// Listed input files, with flags for generated, CMake, external and temporary files, plus
        /// source and build roots and a version.
        /// </summary>
        public class Files
        {
            public struct Input
            {
                public string path;
                public bool isGenerated;
                public bool isCMake;
                public bool isExternal;
                public bool isTemporary;
                /// <summary>
                /// Copies all five fields of another Input.
                /// </summary>
                public Input(Input source)
                {
                    path = source.path;
                    isGenerated = source.isGenerated;
                    isTemporary = source.isTemporary;
                    isCMake = source.isCMake;
                    isExternal = source.isExternal;
                }

                /// <summary>
                /// Builds an entry for a plain file with every flag false; before C# 11, a struct
                /// constructor must assign every field, which is why the false values are written
                /// out.
                /// </summary>
                public Input(string fullPath)
                {
                    path = fullPath;
                    isGenerated = isTemporary = isExternal = false;
                    isCMake = false;
                }
            }

            public Input[] inputs;
            public CodeModel.CodeModelPaths paths;
            public SimpleVersion version;
        }

        /// <summary>
        /// Cache entries, each with a name, type and value and extra named properties.
        /// </summary>
        public class Cache
        {
            public struct Entry
            {
                public struct Property
                {
                    public string name;
                    public string value;
                }

                public string name;
                public string type;
                public string value;
                public Property[] properties;
            }

            public Entry[] entries;
            public SimpleVersion version;

        }
    }
}
