/*
 * Holds the symbol data built from a DwarfReader: an array of per-unit records, a shared table of
 * source file names and an optional global type dictionary. The nested builder turns each
 * compilation unit into a record, reports progress and errors, optionally resolves definitions and
 * merges types into a global dictionary, then freezes the file table. Save and Load handle the
 * same sequence of format version, file table, type dictionary, unit count and units. File lookups
 * go through a lazily built map keyed by normalized path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Controls;
using System.Windows;

public class SymbolCollection
{
    public readonly CompilationUnit[] Symbols;
    public readonly SourceFileTable Strings;
    public readonly TypeDictionary Types;

    public IEnumerable<SourceLocation3> SymbolReferences
    {
        get
        {
            return Symbols.SelectMany(x => x.AllFiles);
        }
    }

    public IEnumerable<Definition> Definitions
    {
        get
        {
            // When a global dictionary exists it supplies the definitions; otherwise each unit's
            // ExportedTypes is used, and OfType drops values that are null or not a
            // TypeCollection.
            if (Types != null)
                return Types.Types;

            return Symbols.Select(x => x.ExportedTypes).OfType<TypeCollection>().SelectMany(x => x.Types);
        }
    }

    public Dictionary<string, Definition> GetDefinitionsByName()
    {
        Dictionary<string, Definition> result = new Dictionary<string, Definition>();
        foreach (var sym in Definitions)
        {
            if (sym.filePath == null)
                continue;

            Definition ss;
            // The first definition for a path is kept unless it is marked _isCopy, in which case a
            // later one for the same path replaces it.
            if (!result.TryGetValue(sym.filePath, out ss) || ss._isCopy)
                result[sym.filePath] = sym;
        }

        return result;
    }
    SymbolCollection(CompilationUnit[] compilands, SourceFileTable fileIndex, TypeDictionary commonExportedTypes)
    {
        this.Symbols = compilands;
        this.Strings = fileIndex;
        this.Types = commonExportedTypes;
    }

    public void Save(BinaryWriter w)
    {
        // A collection built without a TypeBuilder has null Types and cannot be saved, because
        // Load always reads a type dictionary after the file table.
        if (Types == null)
            throw new Exception("Cannot serialize a symbol collection without a global type dictionary");

        w.Write(FormatVersion);
        Strings.Write(w);
        Types.Write(w);
        w.Write(Symbols.Length);
        foreach (var c in Symbols)
            c.Write(w);
    }

    public static SymbolCollection Load(BinaryReader r)
    {
        // The reads below must follow the exact order in which Save writes.
        if (r.ReadInt32() != FormatVersion)
            throw new Exception("Mismatching format version");

        var fileIndex = SourceFileTable.Read(r);
        var exportedTypes = TypeDictionary.Read(r);
        var compilands = new CompilationUnit[r.ReadInt32()];
        for (int i = 0; i < compilands.Length; i++)
            compilands[i] = CompilationUnit.Read(r, fileIndex, exportedTypes);

        return new SymbolCollection(compilands, fileIndex, exportedTypes);
    }

    static string normalizePath(string path)
    {
        if (String.IsNullOrEmpty(path))
            return path;

        // Paths not starting with '/' are lowercased, and backslashes become slashes, so
        // "C:\Src\A.c" becomes "c:/src/a.c" before PathUtil2.NormalizePath; paths starting with
        // '/' keep their case.
        if (path[0] != '/')
            path = path.ToLower();

        if (path.IndexOf('\\') != -1)
        {
            char[] str = path.ToCharArray();

            for (int i = 0; i < str.Length; i++)
                if (str[i] == '\\')
                    str[i] = '/';

            path = new string(str);
        }

        return PathUtil2.NormalizePath(path);
    }

    public int GetSymbolIndex(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return -1;

        // Built once, on the first non-empty lookup, and reused afterwards; empty names are left
        // out, and if two entries normalize to the same path, the later index wins.
        if (m_FileToIndexMap == null)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i < Strings.Count; i++)
            {
                string name = normalizePath(Strings.GetFile(i));
                if (!string.IsNullOrEmpty(name))
                    d[name] = i;
            }

            m_FileToIndexMap = d;
        }

        int result;
        if (!m_FileToIndexMap.TryGetValue(normalizePath(filePath), out result))
            result = -1;

        return result;
    }


    public class SymbolCollectionBuilder : IDisposable
    {
        public SymbolCollectionBuilder(DwarfReader compilation, FileFlags options, BuildProgress progress = null)
        {
            this.Compilation = compilation;
            this.Options = options;
            this.Progress = progress;
            // Execute enables the definition index and Hidden the type scope; Build resolves
            // definitions only when both are set.
            if (HasOption(FileFlags.Execute))
                DefinitionIndex = new TypeCollection();
            if (HasOption(FileFlags.Hidden))
                TypeBuilder = new TypeDictionary.ResolveScope();
        }

        internal TypeDictionary.ResolveScope TypeBuilder;
        public readonly FileFlags Options;
        public readonly BuildProgress Progress;
        public readonly DwarfReader Compilation;
        public readonly TypeCollection DefinitionIndex;
        bool symbolsBuilt;
        internal readonly SourceFileTable Strings = new SourceFileTable();

        public bool HasOption(FileFlags flag)
        {
            return (Options & flag) != 0;
        }

        public void Dispose()
        {
        }

        CompilationUnit[] buildUnits()
        {
            // Units can be built only once per builder, so a second Build call throws here.
            if (symbolsBuilt)
                throw new Exception("Symbol list has already been processed");
            symbolsBuilt = true;

            var result = new List<CompilationUnit>();

            var sourceFiles = Compilation.ReadCompilationUnits();

            for (int i = 0; i < sourceFiles.Length; i++)
            {
                var file = sourceFiles[i];
                ElapsedTimer sw = new ElapsedTimer();
                CompilationUnit m;
                try
                {
                    bool cancel = false;
                    // Setting cancel stops the loop and keeps the units processed so far; without
                    // Progress, defs is null and cancel stays false.
                    using (var defs = Progress?.CreateCollector(file, i, sourceFiles.Length, ref cancel))
                    {
                        if (cancel)
                            break;

                        // result.Count rather than i is passed, so numbering stays dense when
                        // failed units are skipped.
                        m = CompilationUnit.Create(this, file, defs, result.Count);
                        Progress?.OnMessage($"Processed {m.Name}: {m.SymbolCount} symbols in {sw.ElapsedMilliseconds:f0} msec");
                    }
                } catch (Exception ex)
                {
                    // A failing unit is skipped when the progress handler returns true or
                    // IgnoreErrors is set; otherwise the exception propagates out of Build.
                    if (Progress?.OnAttributeError(file, ex) == true || HasOption(FileFlags.IgnoreErrors))
                        continue;

                    throw;
                }
                result.Add(m);
            }

            return result.ToArray();
        }

        public SymbolCollection Build()
        {
            var units = buildUnits();
            if (TypeBuilder != null && DefinitionIndex != null)
            {
                // Definitions are resolved against the type scope first, then each unit's table is
                // remapped, and a final call with null and true follows the units.
                DefinitionIndex.Resolve(TypeBuilder);
                foreach (var unit in units)
                    DefinitionIndex.RemapTable(unit, false);
                DefinitionIndex.RemapTable(null, true);
            }

            // Finish yields the global dictionary, which each unit then merges its types into;
            // with no TypeBuilder it stays null.
            var globalTypes = TypeBuilder?.Finish();
            if (globalTypes != null)
            {
                Progress?.OnMessage("Merging type definitions...");
                foreach (var unit in units)
                    unit.MergeTypes(globalTypes);
            }

            Strings.Freeze();
            return new SymbolCollection(units, Strings, globalTypes);
        }
    }

    const int FormatVersion = 2;
    /// <summary>
    /// Path-to-index cache for GetSymbolIndex, null until the first lookup.
    /// </summary>
    Dictionary<string, int> m_FileToIndexMap;

}
