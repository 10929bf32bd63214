/*
 * Decides which selectable toolchains match a requested set of GNU target IDs and, optionally,
 * subtypes. Targets come from a semicolon-separated string or from a prototype's target IDs. With
 * null targets every toolchain matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;

public struct ToolchainFilter
{
    public readonly RemoteHostSettings RemoteHost;

    public readonly ToolchainType ToolchainType;
    readonly string[] Targets;
    HashSet<ToolchainSubtype> Subtypes;

    public ToolchainFilter(ToolchainType type, RemoteHostSettings rhs = null)
    {
        this.ToolchainType = type;
        this.RemoteHost = rhs;
        Targets = null;
        Subtypes = null;
    }

    public ToolchainFilter(ToolchainType type, string targetIDs, ToolchainSubtype[] subtypes = null)
    {
        ToolchainType = type;
        this.RemoteHost = null;
        this.Targets = null;
        if (targetIDs != null)
            this.Targets = targetIDs.Split(';');

        Subtypes = subtypes != null ? subtypes.ToHashSet(null) : null;
    }

    public ToolchainFilter(ToolchainType type, LoadedToolchain prototype)
    {
        ToolchainType = type;
        this.RemoteHost = null;
        Targets = null;
        Subtypes = null;
        if (prototype != null)
            Targets = new[] { prototype.Toolchain.GNUTargetID, prototype.Toolchain.CompatibleTargetID }.Where(x => x != null).ToArray();
    }

    public bool Matches(ISelectableToolchain tc)
    {
        if (Targets == null)
            return true;
        if (tc is ManagedToolchain m)
        {
            // When an ARM EABI target is requested, a managed toolchain whose target IDs don't
            // overlap still matches if its prefix is arm-none-eabi- or arm-eabi-.
            bool iscortext = Targets.Contains("arm-none-eabi") || Targets.Contains("arm-eabi");
            var targets = new[] { m.BSPToolchain?.Toolchain?.GNUTargetID, m.BSPToolchain?.Toolchain?.CompatibleTargetID }.Where(x => x != null).ToArray();
            if (Targets.Intersect(targets).ToArray().Length == 0)
                if (!(iscortext && (m.BSPToolchain?.Toolchain?.Prefix == "arm-none-eabi-" || m.BSPToolchain?.Toolchain?.Prefix == "arm-eabi-")))
                    return false;
            // Testing against false lets a null Subtypes set pass. A toolchain without a subtype
            // is checked as the default subtype.
            if (Subtypes?.Contains(m.BSPToolchain?.Toolchain?.Subtype ?? default(ToolchainSubtype)) == false)
                return false;
            return true;
        }

        // Download shortcuts match only on an exact target ID and ignore subtypes; a missing
        // target rejects them.
        if (tc is ToolchainDownloadShortcut s)
        {
            string target = s.Toolchain?.Target;
            if (target == null)
                return false;
            if (Targets.Contains(target))
                return true;
            return false;
        }

        // Any other toolchain kind is rejected once targets are set.
        return false;
    }
}
