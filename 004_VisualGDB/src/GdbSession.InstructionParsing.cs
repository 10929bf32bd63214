public partial class GdbSession : GdbDebugger
{
    /// <summary>
    /// Builds one disassembly entry from an MI tuple. It returns null when the address lookup fails
    /// or the "inst" field is absent, so callers can receive null.
    /// </summary>
    private DisassemblyLine DecodeInstruction(MiOutput.MiTuple tuple)
    {
        DisassemblyLine line = new DisassemblyLine();
        if (!tuple.dpf("address", out line.b))
            return null;

        line.d = tuple.g("inst");
        if (line.d == null)
            return null;

        PatternMatch match = keyValuePattern.Match(line.d);
        // Without a match, the two pattern fields stay unset and only the raw instruction text is
        // kept.
        if (match.Success)
        {
            line.c = match.Groups[1].ToString();
            line.f = match.Groups[2].ToString();
        }

        line.e = tuple.g("func-name");
        line.a = tuple.i("offset", 0);

        string opcodes = tuple.g("opcodes");
        if (opcodes != null)
        {
            string[] parts = opcodes.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[parts.Length];
            bool failed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                // Each space-separated token is parsed as one hex byte, so "48 89 e5" yields 0x48,
                // 0x89, 0xe5. A single bad token drops the whole array.
                if (!byte.TryParse(parts[i], System.Globalization.NumberStyles.AllowHexSpecifier, null, out bytes[i]))
                {
                    failed = true;
                    break;
                }
            }

            if (!failed)
                line.g = bytes;
        }

        return line;
    }
}
