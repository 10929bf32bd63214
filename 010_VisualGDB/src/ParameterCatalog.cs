using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Description of Methods.
/// </summary>
internal class ParameterCatalog : Methods
{ public override int GetCount()
  { return overloads.Length;
  }

  /// <summary>Gets the name of the specified method overload.</summary>
  /// <param name="index">The index of the method to get the name for.</param>
  /// <returns>The name of the method.</returns>
  public override string GetName(int index)
  { return overloads[index].Name;
  }

  /// <summary>Gets the description of the specified method overload.</summary>
  /// <param name="index">The index of the method to get the description for.</param>
  /// <returns>The description of a method (can be null).</returns>
  public override string GetDescription(int index) {
    return overloads [index].Description;
  }

  /// <summary>Gets the type of the specified method overload.</summary>
  /// <param name="index">The index of the method to get the type for.</param>
  /// <returns>The type of the method.</returns>
  public override string GetType(int index)
  { return overloads[index].ReturnType;
  }

  /// <summary>Gets the method overload info on the specified parameter.</summary>
  /// <param name="index">The index of the method to get the name for.</param>
  /// <param name="parameter">The index of the parameter to get the info for.</param>
  /// <param name="name">The name of the parameter.</param>
  /// <param name="display">The formatted name and display of the parameter.</param>
  /// <param name="description">The description of the parameter.</param>
  public override void GetParameterInfo(int index, int parameter, out string name, out string display, out string description)
  { MethodSignature.MethodParameter p = this.overloads[index].Parameters[parameter];
    // Parameters must be non-null here; GetParameterCount reports 0 for a null list, so callers
    // should not ask for parameter info then.
    name = p.Name;
    display = p.Display;
    description = p.Description;
  }

  /// <summary>
  /// Gets the number of parameters for the specified method overload.
  /// In case parameter data is not available, it can be null.
  /// </summary>
  /// <param name="index">The index of the method to get the count for.</param>
  /// <returns>The number of parameters for the method, or 0 if no parameter data is available.</returns>
  public override int GetParameterCount(int index)
  { return this.overloads[index].Parameters == null ? 0 : this.overloads[index].Parameters.Length;
  }

  /// <summary>Type of the delimiter used to start the parameter list.</summary>
  /// <returns>The parameter list open delimiter.</returns>
  public override string OpenBracket
  { get { return this.Delimiters.OpenParenthesis == 0 ? base.OpenBracket : new string(this.Delimiters.OpenParenthesis, 1); } }

  /// <summary>Type of the delimiter used to end the parameter list.</summary>
  /// <returns>The parameter list close delimiter.</returns>
  public override string CloseBracket
  { get { return this.Delimiters.CloseParenthesis == 0 ? base.CloseBracket : new string(this.Delimiters.CloseParenthesis, 1); } }

  private MethodSignature[] overloads;
  public readonly int Index;
  /// <summary>
  /// A zero OpenParenthesis or CloseParenthesis makes the bracket properties fall back to the base
  /// class brackets.
  /// </summary>
  public readonly TokenSequenceRule Delimiters;

  /// <summary>Initializes a new instance of the <see cref="ParameterCatalog"/> class.</summary>
  /// <param name="methods">The methods descriptions.</param>
  /// <param name="index">The index stored with the method list.</param>
  /// <param name="delimiters">The rule that supplies the parameter list delimiters.</param>
  public ParameterCatalog(MethodSignature[] methods, int index, TokenSequenceRule delimiters)
  { this.Index = index;
    this.Delimiters = delimiters;

    // A null list becomes an empty array, so GetCount returns 0 instead of throwing.
    if (methods == null)
      this.overloads = new MethodSignature[0];
    else
      this.overloads = methods;
  }
}
/// <summary>
/// Implements IScanner for language service usage.
/// </summary>
internal class TokenScanner : IScanner, IDisposable
{
  protected string Source;
  protected int Offset;
  IEnumerator<Token> tokenizer;
  IEnumerable<Token> tokens;

  /// <summary>
  /// Stores the lines that need scanning.
  /// </summary>
  internal readonly IVsTextLines TextLines;
  /// <summary>
  /// Stores the tokenizer that splits lines into tokens.
  /// </summary>
  public readonly ITokenizer Tokenizer;
  private readonly EditorPackage pkg;
  private TextLineSource lineView; 

  /// <summary>
  /// Initializes a new instance of the <see cref="TokenScanner"/> class.
  /// </summary>
  /// <param name="buffer">The buffer that need scanning.</param>
  /// <param name="engine">The tokenizer used to split lines into tokens.</param>
  /// <param name="pkg">The package that supplies the tokenizer settings.</param>
  /// <param name="vgdbEx">The host used to resolve the buffer's file.</param>
  public TokenScanner(IVsTextLines buffer, ITokenizer engine, EditorPackage pkg, IWrapperHost vgdbEx) {
    this.pkg=pkg;
    // One line source per scanner, so the file name it caches lasts as long as the scanner.
    lineView = new TextLineSource (vgdbEx, buffer);
    this.TextLines = buffer;
    this.Tokenizer = engine;
  }

  /// <summary>Finds and returns the next token.</summary>
  /// <param name="info">The token information.</param>
  /// <param name="state">The state of the scanner.</param>
  /// <returns>true if more tokens are available, otherwise false. </returns>
  public bool ScanTokenAndProvideInfoAboutIt(TokenInfo info, ref int state) {
    // A null info ends scanning for this line without tokenizing.
    if(info == null)
      return false;
    var t = tokenizer;
    if(tokens == null || t == null) {
      if(Tokenizer == null)
        return false;
        
      // The whole line in Source is tokenized in one pass; state goes in by ref here only, so the
      // tokenizer's end-of-line state is what the caller sees.
      tokens = Tokenizer.TokenizeLine (lineView, this.Source, ref state, pkg.defaultExtensions);
      if (tokens == null)
        return false;

      // The enumerator is created once per line and kept, so each later call only advances it; the
      // tokenizer runs again only after SetSource clears it.
      this.tokenizer = t = tokens.GetEnumerator ();
    }

    // Once the enumerator is exhausted this keeps returning false until SetSource supplies a new
    // line.
    if(tokenizer == null || !tokenizer.MoveNext ())
      return false;

    TokenInfoMapper.Apply (tokenizer.Current, info);
    return true;
  }

  /// <summary>Sets the source to be scanned.</summary>
  /// <param name="source">The source string to be scanned.</param>
  /// <param name="offset">The offset to start scanning the source.</param>
  public void SetSource(string source, int offset) {
    this.Source = source;
    this.Offset = offset;

    // Both the enumerator and the sequence are released and nulled so the next scan tokenizes the
    // new source instead of continuing the old one.
    if (tokenizer != null)
      tokenizer.Dispose ();
    tokenizer = null;

    var tt = tokens as IDisposable;
    if (tt != null)
      tt.Dispose ();
    tokens = null;
  }

  /// <summary>
  /// After Dispose a further scan tokenizes Source again from the start, since only the enumeration
  /// is dropped.
  /// </summary>
  public void Dispose() {
    if (tokenizer != null)
      tokenizer.Dispose ();
    tokenizer = null;

    var tt = tokens as IDisposable;
    if (tt != null)
      tt.Dispose ();
    tokens = null;
  }
}
internal class TextLineSource : ILineSource
{ private readonly IVsTextLines lines;
  private IWrapperHost vgdbEx;
  private string sourceFile;
  private readonly int length;

  public TextLineSource(IWrapperHost _vgdbEx, IVsTextLines _lines) {
    this.vgdbEx = _vgdbEx;
    this.lines = _lines;
  }

  /// <summary>
  /// Owner hands back the editor buffer itself.
  /// </summary>
  public object Owner {
    get { return lines; }
  }

  public string GetText() {
    // The file name is looked up once and cached; a null result is not cached, so the host is
    // asked again next time.
    return sourceFile ?? (sourceFile = vgdbEx.GetFilenameForBuffer (lines));
  }

  public int LineCount { get {
    return length; } }
  public int GetLineLength(int line)
  { throw new NotSupportedException();
  }
  public string GetRangeText(SourceRange range)
  { throw new NotSupportedException();
  }
}
