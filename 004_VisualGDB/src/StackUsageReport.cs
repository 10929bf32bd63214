  /*
   * Records stack usage per function, keyed by a ulong, with own and total byte counts for each.
   */
  using System.Collections.Generic;

  public class StackUsageReport
  {
    public Dictionary < ulong, StackUsageReport.FunctionStackUsage > FunctionStacks = new Dictionary < ulong, StackUsageReport.FunctionStackUsage >();

    public struct FunctionStackUsage
    {
      public int OwnBytes;
      public int TotalBytes;

      public override string ToString()
      {
        // For TotalBytes 48 and OwnBytes 16 this gives "48 bytes in stack (16 own)".
        return string.Format("{0} bytes in stack ({1} own)", TotalBytes, OwnBytes);
      }
    }
  }
