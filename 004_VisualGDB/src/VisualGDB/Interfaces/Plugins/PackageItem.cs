/*
 * Actions a package entry can trigger, and whether a package list is normal, empty or loading.
 */
using Dravidor;
using VisualGDBExtensibility;

namespace VisualGDB.Interfaces.Plugins
{
    public enum PackageCommand
    {
        Delete,
        Open,
        Relocate,
        ReloadOrUpdate,
        SkipUpdate,
        Invalid,
    }

    public enum PackageListState
    {
        Normal,
        Empty,
        Loading
    }
}
