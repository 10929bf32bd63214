/*
 * Three-level view of design-time MSBuild results: look up a target's output by name, enumerate
 * its items, then read each item's relative path and metadata.
 */
using System.Collections.Generic;

namespace VisualGDB.Interfaces.Plugins
{
    public interface IMSBuildResultWrapper
    {
        IMSBuildTargetOutput GetTargetOutput(string targetName);
    }

    public interface IMSBuildTargetOutput
    {
        IEnumerable<IMSBuildTargetItem> Items { get; }
    }

    public interface IMSBuildTargetItem
    {
        string RelativePath { get; }
        string GetMetadata(string key);
    }
}
