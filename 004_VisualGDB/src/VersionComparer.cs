using System;
using System.Collections.Generic;

/// <summary>
/// Compares version strings such as "7.12.1" or "2.1.0-rc1" part by part: numeric parts as
/// numbers, others as text.
/// </summary>
public class VersionComparer : IComparer<string>
{
    readonly bool _IgnoreCase;

    /// <summary>
    /// A comparer for sorting version strings, such as folder names of package versions.
    /// </summary>
    public VersionComparer(bool ignoreCase)
    {
        _IgnoreCase = ignoreCase;
    }

    public int Compare(string left, string right) => Compare(left, right, _IgnoreCase);

    /// <summary>
    /// Returns a negative number if left is older, 0 if equal, positive if newer. A missing part
    /// counts as 0 ("1.2" equals "1.2.0"). With ignoreCase text parts compare without case. A null
    /// version is older than any other.
    /// </summary>
    public static int Compare(string left, string right, bool ignoreCase)
    {
        if (left == null || right == null)
            return (left == null ? 0 : 1) - (right == null ? 0 : 1);

        string[] leftParts = left.Split('.', '-', '_', '+');
        string[] rightParts = right.Split('.', '-', '_', '+');
        int count = Math.Max(leftParts.Length, rightParts.Length);
        for (int i = 0; i < count; i++)
        {
            string x = i < leftParts.Length ? leftParts[i] : "0";
            string y = i < rightParts.Length ? rightParts[i] : "0";
            ulong xNumber, yNumber;
            int result;
            if (ulong.TryParse(x, out xNumber) && ulong.TryParse(y, out yNumber))
                result = xNumber.CompareTo(yNumber);
            else
                result = string.Compare(x, y, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            if (result != 0)
                return result;
        }
        return 0;
    }
}
