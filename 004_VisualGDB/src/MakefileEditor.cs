/*
 * Reads and edits the lines of an Android makefile through two regular expressions: one for
 * LOCAL_SRC_FILES assignments and one for APP_ABI. Every method reads the whole file and works on
 * its lines, and the edits write all the lines back. Errors are swallowed and come back as 0,
 * false, null or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

class MakefileEditor
{
    public static int CountLocalSrcFileLines(string path)
    {
        try
        {
            int i = 0;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                // Only lines that start at column zero with LOCAL_SRC_FILES, optional blanks and
                // := are counted.
                if (LocalSrcFilesRegex.Match(line).Success)
                    i++;
            }
            return i;
        }
        catch
        {
            return 0;
        }
    }

    public static bool InsertAutoUpdateComment(string path)
    {
        try
        {
            List<string> lines = new List<string>(System.IO.File.ReadAllLines(path));
            for (int i = 0; i < lines.Count; i++)
            {
                if (LocalSrcFilesRegex.Match(lines[i]).Success)
                {
                    // The marker goes above the first match only and pushes that line down.
                    // Nothing checks for an earlier marker.
                    lines.Insert(i, "#VisualGDBAndroid: AutoUpdateSourcesInNextLine");
                    System.IO.File.WriteAllLines(path, lines.ToArray());
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    static Regex LocalSrcFilesRegex = new Regex("^LOCAL_SRC_FILES[ \t]*:=");
    /// <summary>
    /// Group 2 holds everything after = or :=, and blanks before APP_ABI are allowed here.
    /// </summary>
    static Regex AppAbiRegex = new Regex(@"^[ \t]*APP_ABI[ \t]*(=|:=)(.*)$");

    public static string ReadAppAbi(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            foreach (string strLine in File.ReadAllLines(path))
            {
                Match match = AppAbiRegex.Match(strLine);
                if (match.Success)
                {
                    // For "  APP_ABI := armeabi-v7a x86 " this yields "armeabi-v7a x86".
                    return match.Groups[2].Value.Trim();
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    static internal void WriteAppAbi(string path, string abi)
    {
        try
        {
            if (!File.Exists(path))
                return;

            bool bFound = false;
            List<string> lines = new List<string>(File.ReadAllLines(path));
            for (int i = 0; i < lines.Count; i++)
            {
                Match match = AppAbiRegex.Match(lines[i]);
                if (match.Success)
                {
                    // Keeps the text up to and including the operator and swaps in the new value,
                    // so "APP_ABI := x86" with abi "arm64-v8a" becomes "APP_ABI := arm64-v8a".
                    lines[i] = lines[i].Substring(0, match.Groups[2].Index) + " " + abi + lines[i].Substring(match.Groups[2].Index + match.Groups[2].Length);
                    bFound = true;
                    break;
                }
            }

            // When no APP_ABI line exists, a null or empty ABI adds nothing, but the file is still
            // rewritten.
            if (!bFound && !string.IsNullOrEmpty(abi))
                lines.Add("APP_ABI := " + abi);

            System.IO.File.WriteAllLines(path, lines.ToArray());
        }
        catch { }
    }

}
