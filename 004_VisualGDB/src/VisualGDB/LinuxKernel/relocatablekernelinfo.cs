/*
 * Lists kernel sections, each with a name, a default address, a symbol and that symbol's offset
 * within the section.
 */
using System.Collections.Generic;

namespace VisualGDB.LinuxKernel
{
  public class RelocatableKernelInfo
  {
    public List<Section> Sections = new List<Section>();

    public class Section
    {
      public string Name;
      public ulong DefaultAddress;
      public string Symbol;
      public ulong SymbolOffsetInSection;
    }
  }
}
