using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

/// <summary>
/// Flags values are single bits so they can be combined; None is the empty set, and a new option
/// should take the next power of two, 4.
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
    object PresenterCache { get; set; }
}

internal interface INodeProcessor : IDisposable
{
    void Process(PropertyPageList pages);
}

public interface IBinaryDecoder
{
    IFileReader ReadHeader();
    /// <summary>
    /// The reader comes back through an out parameter alongside the decoded text, so callers get
    /// both from one pass over the bytes.
    /// </summary>
    string Decode(byte[] data, out IFileReader reader);
}

public enum ContentKind
{
    Kind0 = 0,
    Kind1 = 1,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4
}

public interface IResourceProvider
{
    /// <summary>
    /// includeAll defaults to false when omitted.
    /// </summary>
    IEnumerable<BuildTarget3> GetEntries(bool includeAll = default(bool));
    je4 Resolve(ConfigurationIdentifier configuration);
    string Title { get; }
    /// <summary>
    /// The result comes back through matched instead of a return value, so callers must read it
    /// after the call.
    /// </summary>
    void TryMatch(ConfigurationIdentifier configuration, BuildTarget3 target, bool exact, out bool matched);
    void Publish(string name, IEnumerable<string> values, bool replace);
    gu2 Find(string name);
    void Subscribe(Action callback);
    bool Validate(string[] first, string[] second, string[] third, string[] fourth);
    ConfigurationIdentifier[] Items { get; }
    string Name { get; }
}

/// <summary>
/// Generic over the sender so handlers receive a typed source without casting.
/// </summary>
public delegate void StatusChangedHandler<TSender>(TSender sender, string status, object data);

public interface ICoordinateResolver
{
    object Context { get; }
    string Format(object value);
    object[] Split(object value);
    ZalmeZa.Editor.Coordinates.SourceCoordinates Locate(object value);
}

public interface IDocumentSource
{
    ki3 Document { get; }
    void Refresh();
    CharPosition Snapshot();
    event ArgsEventHandler<IDocumentSource, gm2> Changed;
}

public interface IQueryBuilder : IDocumentServices
{
    string BuildText(FileLocation location);
    void Filter(Func<AnalysisResult, bool> predicate);
    /// <summary>
    /// force defaults to false when omitted.
    /// </summary>
    void Append(FileLocation location, bool force = default(bool));
    string Label { get; }
    IEditorState Compile(FileLocation location);
}

public interface IConnectionScope : ISessionHost, IDisposable
{
    IConfigurable Session { get; }
    void Close();
}

public interface IValidator : IItemIndex, IDisposable
{
    bool IsValid(CommandOptions options);
    ParseContext2 Describe();
    bool CanApply(ISourceRangeProvider provider);
    bool CanRemove(ISourceRangeProvider provider);
}

/// <summary>
/// Only ComponentReference types can be statements; the factory turns text into a list typed by
/// both parameters.
/// </summary>
public interface IStatementFactory<_Statement, _NewStatementArgs> where _Statement : ComponentReference
{
    IStatementList<_Statement, _NewStatementArgs> CreateStatement(string text);
}

/// <summary>
/// Changes are announced through INotifyPropertyChanged, and entries are exposed as an asynchronous
/// operation instead of a ready collection.
/// </summary>
public interface IObservableStore<Ty> : xv, System.ComponentModel.INotifyPropertyChanged
{
    IAsyncOperation<Ty> Entries { get; }
}

public interface IDescriptorMapper
{
    VariableModel.VariableSpec[] FindCodes(string name);
    string GetName(VariableModel.VariableSpec spec);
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
