/*
 * Describes an IDF checkout a user can pick, including whether it is missing, and defines three
 * header scan modes with None first.
 */
using System;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    public interface ISelectableIDFCheckout
    {
        bool IsMissing { get; }
        string Version { get; }
        string LocationHint { get; }
        string TypeHint { get; }
        string UserFriendlyType { get; }
    }

    public enum HeaderScanMode
    {
        None,
        SourceDirs,
        RootComponentDir,
    }
}
