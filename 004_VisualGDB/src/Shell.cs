/*
 * Declares only contracts, with no logic: enums, a generic status callback, and interfaces for
 * color mapping, binary decoding, coordinate lookup and a base directory setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

/// <summary>
/// Values combine bitwise, so Option1 | Option2 gives 3 and None (0) means no option is set.
/// </summary>
[Flags]
public enum ViewOptions : int
{
    None = 0,
    Option1 = 1,
    Option2 = 2
}

public interface IColorMappable
{
    ItemFlags Flags { get; }
    object RawValueForColorMapping { get; }
    /// <summary>
    /// Unlike the other two members, this is settable, so a consumer can store state on the item.
    /// </summary>
    object PresenterCache { get; set; }
}

public interface IBinaryDecoder
{
    IFileReader ReadHeader();
    /// <summary>
    /// Returns the decoded text and hands back a reader through the out parameter, so one call
    /// yields both.
    /// </summary>
    string Decode(byte[] data, out IFileReader reader);
}

/// <summary>
/// A document's line endings or indentation, as the editor's status tray offers to change them.
/// </summary>
public enum ContentKind
{
    /// <summary>
    /// Zero is the default for an unset field, so an unassigned value reads as Unknown.
    /// </summary>
    Unknown = 0,
    CarriageReturnLineFeed = 1,
    LineFeed = 2,
    Tabs = 3,
    Spaces = 4
}

/// <summary>
/// The sender is typed by TSender rather than object, so handlers need no cast.
/// </summary>
public delegate void StatusChangedHandler<TSender>(TSender sender, string status, object data);

public interface ICoordinateResolver
{
    object Context { get; }
    string Format(object value);
    object[] Split(object value);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Locate(object value);
}

public enum Priority2
{
    Level0 = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4
}

public interface IPathSettings
{
    string BaseDirectory { get; set; }
}
