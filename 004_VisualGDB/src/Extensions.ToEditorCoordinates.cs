/*
 * Immutable value type holding a symbol's short and full name, its source coordinates, an owning
 * span and an external flag.
 */
using ZalmeZa;
using System.Windows;
using System.Net.NetworkInformation;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct SymbolReference3
{
  public readonly string Name;
  public readonly string FullName;
  public readonly SourceCoordinates Coordinates;
  public readonly TokenSpan2 Owner;
  public readonly bool IsExternal;

  /// <summary>
  /// The constructor is the only place these readonly fields are set, so a copy can never change
  /// after creation.
  /// </summary>
  public SymbolReference3(string name, string fullName, SourceCoordinates coordinates, TokenSpan2 owner, bool isExternal)
    {
        Name = name;
        FullName = fullName;
        Coordinates = coordinates;
        Owner = owner;
        IsExternal = isExternal;
    }
}
