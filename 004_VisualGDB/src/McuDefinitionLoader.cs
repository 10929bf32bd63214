/*
 * Loads an MCU definition from an SVD file or an XML definition, merges register sets from extra
 * definition files, and indexes registers and sets by name. Registers without an extension or a
 * GDB expression get one built from their address and a C type chosen by byte size through
 * TypeNameTable. The merged sets replace the definition's own, and sub-registers are linked to
 * their parents.
 */
using BSPEngine;
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.Linq;

internal class McuDefinitionLoader
{
    /// <summary>
    /// Maps sizes of 1 to 8 bytes to C type names, stored at index size minus 1. Only the 1-byte
    /// entry starts filled.
    /// </summary>
    public class TypeNameTable
    {
        private string[] m_KnownTypes = new string[8];

        public TypeNameTable()
        {
            m_KnownTypes[0] = "unsigned char";
        }

        public void SetTypeName(string typeName, int size)
        {
            // Sizes outside 1 to 8 are ignored.
            if (size > m_KnownTypes.Length || size <= 0)
                return;
            m_KnownTypes[size - 1] = typeName;
        }

        public string GetTypeName(int size)
        {
            if (size > m_KnownTypes.Length || size == 0)
                return null;
            return m_KnownTypes[size - 1];
        }
    }
    public readonly MCUDefinition Definition;
    public Dictionary<string, object> RegistersByName = new Dictionary<string, object>();

    public McuDefinitionLoader(string path, TypeNameTable typeNameTable, string[] additionalDefinitions = null)
    {
        // The extension check ignores case, so .SVD also goes to the importer.
        if (path.EndsWith(".svd", StringComparison.InvariantCultureIgnoreCase))
        {
            using (Diagnostics2.Log.Measure("Importing " + path, -1))
                Definition = SVDImporter.TryImport(path, "Imported definition");
        }
        else
            Definition = XmlTools.LoadObject<MCUDefinition>(path);

        if (Definition == null)
            throw new Exception("Cannot load MCU definition");

        List<HardwareRegisterSet> sets = new List<HardwareRegisterSet>();
        sets.AddRange(Definition.RegisterSets.EnsureNotNull());

        foreach (var p in additionalDefinitions.EnsureNotNull())
        {
            // A file that fails to load is logged and skipped, and only its register sets are
            // used.
            try
            {
                var extra = XmlTools.LoadObject<MCUDefinition>(p);
                sets.AddRange(extra.RegisterSets.EnsureNotNull());
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load " + p);
            }
        }

        foreach (var set in sets)
        {
            if (!string.IsNullOrEmpty(set.ExpressionPrefix))
                RegistersByName[set.ExpressionPrefix.TrimEnd('.', '-', '>')] = set;
            foreach (var reg in set.Registers)
            {
                var expr = reg.GDBExpression;
                if (reg.Extension == null)
                {
                    if (expr == null)
                    {
                        // Rounds bits up to whole bytes: 32 bits give 4, and 12 bits give 2.
                        int len = (reg.SizeInBits + 7) / 8;
                        string type = typeNameTable.GetTypeName(len);
                        // Sizes with no table entry fall back to unsigned.
                        if (type == null)
                            type = "unsigned";
                        // Builds a dereference of the hex address cast to a pointer, for example
                        // ((*((unsigned char *)0x4001)))-style text with the address in hex with
                        // a 0x prefix.
                        expr = string.Format("((*(({0} *)0x{1:x})))", type, reg.Address);
                        reg.GDBExpression = expr;
                    }
                    string name = set.ExpressionPrefix + reg.Name;
                    // A later register with the same prefixed name replaces an earlier one.
                    RegistersByName[name] = reg;
                }

                // Parent links are set for every register, including those with an extension.
                if (reg.SubRegisters != null)
                    foreach (var subreg in reg.SubRegisters)
                        subreg.ParentRegister = reg;
            }
        }
        // The definition ends up with its own sets followed by the extra ones.
        Definition.RegisterSets = sets.ToArray();
    }
}
