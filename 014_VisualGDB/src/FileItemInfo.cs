/*
 * Describes one item by flags, id, line, column, name, type, file, scope, size, kind, address,
 * offset and index. Its four strings marshal as COM BSTRs in interop calls.
 */
using System.Runtime.InteropServices;

public struct FileItemInfo
{
  public ItemFlags Flags;
  public uint Id;
  public uint Line;
  public uint Column;
  [MarshalAs(UnmanagedType.BStr)]
  public string Name;
  [MarshalAs(UnmanagedType.BStr)]
  public string Type;
  [MarshalAs(UnmanagedType.BStr)]
  public string File;
  [MarshalAs(UnmanagedType.BStr)]
  public string Scope;
  public uint Size;
  public ItemKind Kind;
  public ulong Address;
  public uint Offset;
  public int Index;
}
