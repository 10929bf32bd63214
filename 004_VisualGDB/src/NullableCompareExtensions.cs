using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MeldeTia.Tools;

public static class NullableCompareExtensions
{
    public static int? TryCompare(this TextEditorBase editor, IInstructionNode start, IInstructionNode end)
    {
        // Without an editor there is nothing to compare against, so the result is null.
        if (editor == null)
            return null;

        return editor.CompareLocations(new CharPosition(start, null, 0), new CharPosition(end, null, 0));
    }
}
