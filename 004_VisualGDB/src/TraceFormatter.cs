/*
 * Renders a recorded trace event as indented text: a header line with the event name, then one
 * line per variable node, recursing into children one indent level deeper. If a node's memory
 * source marks its raw block as superseding its children, the node prints its bytes in hex instead
 * of its children.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats.TraceFiles;
using System.Linq;
using System.Text;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

public static class TraceFormatter
{
    public static string FormatEvent(ITraceEvent evt, StructuredTraceData data)
    {
        IndentedTextBuilder b = new IndentedTextBuilder();
        b.WriteLine("=== " + evt.UserFriendlyName + " ===");
        using (b.Indent())
            FormatZeroLevelObjects(b, data?.Nodes);
        b.WriteLine("");
        return b.ToString();
    }

    private static string FormatData(ReadableMemory md)
    {
        int len = (int)md.Size;
        byte[] data = new byte[len];
        bool[] valid = new bool[len];
        int count = md.ReadBlock(0, data, valid, 0, len);

        StringBuilder sb = new StringBuilder();

        // Only the count bytes returned by ReadBlock are printed, and unreadable ones show as
        // "..". For example, a valid 0x0A followed by one invalid byte gives "0A .." once the
        // trailing space is trimmed.
        for(int i=0;i<count;i++)
        {
            if (valid[i])
                sb.Append(string.Format("{0:X2} ", data[i]));
            else
                sb.Append(".. ");
        }

        if (sb.Length > 0)
            sb.Length--;
        return sb.ToString();
    }

    private static void FormatZeroLevelObjects(IndentedTextBuilder b, RecordedVariableNode[] nodes)
    {
        foreach(var n in nodes.EnsureNotNull())
        {
            bool suppressChildren = false;
            string extraText = "";
            if (n.AttachedMemoryBlock != null)
            {
                // Falls back to the node itself when no separate memory source is set.
                var memSource = n.MemoryBlockSource ?? n;
                suppressChildren = memSource?.RawDataBlockSupresedesChildren == true;
                if (suppressChildren && n.AttachedMemoryBlock != null)
                    extraText = " [" + FormatData(n.AttachedMemoryBlock) + "]";
            }
            
            
            b.WriteLine(n.DisplayName + " = " + n.Value + extraText);
            if (n.Children != null && !suppressChildren)
            {
                using (b.Indent())
                    FormatZeroLevelObjects(b, n.Children.OfType<RecordedVariableNode>().ToArray());
            }
        }
    }
}
