using System;
using System.Collections.Generic;
using System.ComponentModel;
using MeldeTia;

/// <summary>
/// Codes are grouped in numbered bands with gaps between them, so a new member must take an
/// explicit value to avoid shifting every implicit number after it.
/// </summary>
public enum ErrorCode
{
    Code1 = 1,
    Code2,
    Code3,
    Code4,
    Code5,
    Code6,
    Code7,
    Code8,
    Code9,
    Code10,
    Code11,
    Code12,
    Code13,
    Code14,
    Code15,
    Code16,
    Code17,
    Code18,
    Code19,
    Code20,
    Code21,
    Code22,
    Code23,
    Code24,
    Code25,
    Code26,
    Code27,
    Code28,
    Code29,
    Code30,
    Code31,
    Code32,
    Code33,
    Code34,
    Code35,
    Code36,
    Code37,
    Code38,
    Code39,

    /// <summary>
    /// Alias members reuse existing values, so Enum.GetName and ToString may return either name for
    /// the same number; compare by value, never by name.
    /// </summary>
    Code1Alias = 1,
    Code39Alias = 39,
    Code40 = 40,
    /// <summary>
    /// Code40Alias shares 40 with Code40; Code41 after it continues from 40, giving 41.
    /// </summary>
    Code40Alias = 40,
    Code41,
    Code42,
    Code43,
    Code44,
    Code45,
    Code46,
    Code47,
    Code48,
    Code49,
    Code50,
    /// <summary>
    /// Code50Alias equals Code50 and is the last member of this band, so the next band must restart
    /// with an explicit value.
    /// </summary>
    Code50Alias = Code50,

    Code70 = 70,
    Code70Alias = Code70,
    Code71,
    Code72,
    Code73,
    Code73Alias = Code73,

    Code100 = 100,
    Code100Alias = Code100,
    Code101,
    Code102,
    Code103,
    Code104,
    Code105,
    Code106,
    Code107,
    Code108,
    Code109,
    Code110,
    Code111,
    Code112,
    Code113,
    Code114,
    Code115,
    Code116,
    Code117,
    Code118,
    Code119,
    Code120,
    Code121,
    Code122,
    Code123,
    Code124,
    Code125,
    Code126,
    Code127,
    Code128,
    Code129,
    Code130,
    Code131,
    Code132,
    Code133,
    Code134,
    Code135,
    Code136,
    Code137,
    Code138,
    Code139,
    Code140,
    Code141,
    Code142,
    Code143,
    Code144,
    Code145,
    Code146,
    /// <summary>
    /// The explicit 148 skips 147, so no member has that value; Code149 onward continue from 148.
    /// </summary>
    Code148 = 148,
    Code149,
    Code150,
    Code151,
    Code152,
    Code153,
    Code154,
    Code155,
    Code156,
    Code156Alias = Code156,

    Code200 = 200,
    Code200Alias = Code200,
    Code201,
    Code202,
    Code203,
    Code204,
    Code205,
    Code206,
    Code207,
    Code208,
    Code209,
    Code210,
    Code211,
    Code212,
    Code213,
    Code214,
    Code215,
    /// <summary>
    /// An alias in the middle of a run resets the implicit counter to its value, so Code216 is 215
    /// plus one, which is 216 and in sequence.
    /// </summary>
    Code215Alias = Code215,
    Code216,
    Code217,
    Code218,
    Code219,
    Code220,
    Code221,
    Code222,
    Code223,
    Code224,
    Code225,
    Code226,
    Code227,
    Code228,
    Code229,
    Code230,
    Code231,
    Code232,
    Code233,
    Code234,
    Code235,
    Code236,
    Code237,
    Code238,
    Code239,
    Code240,
    Code241,
    Code242,
    Code243,
    Code244,
    Code245,
    Code246,
    Code247,
    Code248,
    Code249,
    Code250,
    Code251,
    Code252,
    Code253,
    Code254,
    Code255,
    Code256,
    Code257,
    Code258,
    Code259,
    Code260,
    Code261,
    Code262,
    Code263,
    Code264,
    Code265,
    Code266,
    Code267,
    Code268,
    Code269,
    Code270,
    Code271,
    Code272,
    Code273,
    Code274,
    Code275,
    Code276,
    Code277,
    Code278,
    Code279,
    Code280,
    Code281,
    Code282,
    Code283,
    Code284,
    Code285,
    Code286,
    Code287,
    Code288,
    Code289,
    Code290,
    Code291,
    Code292,
    Code293,
    Code294,
    Code295,
    Code296,
    Code297,
    Code298,
    Code299,
    Code300,
    Code301,
    Code302,
    Code303,
    Code304,
    Code305,

    Code333 = 333,
    Code333Alias = Code333,

    /// <summary>
    /// Code350 is a lone value with no implicit successors.
    /// </summary>
    Code350 = 350,

    Code400 = 400,
    Code400Alias = Code400,
    Code401,
    Code402,
    Code403,
    Code404,
    Code405,
    Code406,
    Code407,
    Code408,
    Code409,
    Code410,
    Code411,
    Code412,
    Code413,
    Code414,
    Code415,
    Code416,
    Code417,
    Code418,
    Code419,
    Code420,
    Code421,
    Code422,
    Code423,
    Code424,
    Code425,
    Code426,
    Code427,
    Code428,
    Code429,
    Code430,
    Code431,
    Code432,
    Code433,
    Code434,
    Code435,
    Code436,
    Code437,
    Code438,
    Code439,
    Code440,
    Code441,

    Code441Alias = Code441,

    Code500 = 500,
    Code501,
    Code502,
    Code502Alias = Code502,

    /// <summary>
    /// Code503 follows Code502Alias, which equals 502, so it is 503; moving the alias would
    /// renumber it.
    /// </summary>
    Code503,
    /// <summary>
    /// These aliases sit after Code503 but take explicit values, so they don't disturb the
    /// numbering.
    /// </summary>
    Code500Alias = Code500,
    Code503Alias = Code503,

    Code600 = 600,
    Code601,
    Code602,
    Code603,
    Code604,
    Code600Alias = Code600,

    Code604Alias = Code604,
    /// <summary>
    /// Code700 follows Code604Alias but is explicit, so it stays 700 whatever precedes it.
    /// </summary>
    Code700 = 700
}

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
/// The Subtypes attribute lists the concrete types accepted in place of this interface, so a new
/// implementation has to be added there.
/// </summary>
[Subtypes(typeof(gy), typeof(up4))]
public interface IPixelFormat
{
    uint UIntValue { get; set; }
    byte FirstByte { get; set; }
    byte SecondByte { get; set; }
    ushort UShortValue { get; set; }
    ulong FirstULong { get; set; }
    ulong SecondULong { get; set; }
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

public enum ItemState
{
    ExpansionMode = 0,
    UserAction = 1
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
