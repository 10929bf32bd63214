/*
 * Wraps a symbol name string; null or empty means invalid.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Documents;

namespace ZalmeZa.Parsing
{
  public struct CanonicalSymbolID
  {
    public string Value;
    public bool IsValid {get {return !string.IsNullOrEmpty(Value);}}

    /// <summary>
    /// Conversion copies the string unchanged, including an invalid one.
    /// </summary>
    public DriverSpecificSymbolID ToDriverSpecificID()
    {
      return new DriverSpecificSymbolID() {RawName = Value};
    }
  }
}
