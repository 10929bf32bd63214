using System;

namespace Dravidor.GUI.Portable.Theming
{
    public struct PortableFontSpecifier
    {
        public string FontFamily;
        public int Size;

        /// <summary>
        /// Requires both a family and a positive size; a parsed size of 0 is not valid.
        /// </summary>
        public bool IsValid => !String.IsNullOrEmpty(FontFamily) && Size > 0;
        public string AsStringIfDefined => IsValid ? ToString() : null;
        /// <summary>
        /// Returns an empty specifier only when both family (case-sensitive) and size equal the
        /// other's; otherwise returns this unchanged.
        /// </summary>
        public PortableFontSpecifier DefaultIfMatches(PortableFontSpecifier other)
        {
            if(FontFamily == other.FontFamily)
            {
                if (Size == other.Size)
                    return default;
            }

            return this;
        }

        /// <summary>
        /// "{Font Consolas, Size=10}" gives FontFamily "Consolas" and Size 10. Unknown keys are
        /// ignored, and a non-numeric size leaves 0. If several unnamed parts appear, the last one
        /// is the family. Input without a family, such as "{Font}" or "{Font Size=10}", returns
        /// null.
        /// </summary>
        public static PortableFontSpecifier? TryParse(string str)
        {
            if (str?.StartsWith("{Font") == true && str.EndsWith("}"))
            {
                // Strips the 5-character "{Font" prefix and the closing "}".
                str = str.Substring(5, str.Length - 6).Trim();
                PortableFontSpecifier fs = default;
                foreach (var arg in str.Split(','))
                {
                    var arg1 = arg.Trim();
                    if (arg1.Contains(("=")))
                    {
                        var arg2 = arg1.Split('=');
                        // Parts holding more than one '=' are skipped.
                        if (arg2.Length == 2)
                        {
                            var key = arg2[0].Trim();

                            if (key.Equals("Size", StringComparison.OrdinalIgnoreCase))
                                if (Int32.TryParse(arg2[1].Trim(), out var sz))
                                    fs.Size = sz;
                        }
                    }
                    else
                        fs.FontFamily = arg1;
                }

                if (!String.IsNullOrEmpty(fs.FontFamily))
                    return fs;
            }

            return null;
        }

        /// <summary>
        /// Produces the form TryParse accepts, so a specifier with a family round-trips.
        /// </summary>
        public override string ToString() => FontFamily == null ? null : $"{{Font {FontFamily}, Size={Size}}}";
    }
}
