/*
 * Wraps System.IO path handling for Windows-style paths in variants that rethrow with the path in
 * the message, return null or false, or fall back to the input when the underlying call fails.
 * Relative paths are built by splitting both paths on either slash, counting matching leading
 * components case-insensitively, then adding ".." per leftover source component; GetShortPath can
 * first swap both sides for their short forms through kernel32. SanitizeName replaces characters
 * chosen by SanitizeOptions flags with underscores, and several helpers split on the last slash or
 * backslash themselves instead of using Path.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public static class NativePath
{
	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	static extern uint GetShortPathName([MarshalAs(UnmanagedType.LPTStr)]string lpszLongPath,
		[MarshalAs(UnmanagedType.LPTStr)]StringBuilder lpszShortPath, int cchBuffer);

	/// <summary>
	/// Rewraps the ArgumentException from Path.IsPathRooted so the message carries the offending
	/// path; the inner exception is not kept.
	/// </summary>
	public static bool IsPathRootedOrThrow(string path)
	{
		try
		{
			return Path.IsPathRooted(path);
		}
		catch (ArgumentException)
		{
			throw new ArgumentException("Invalid path: " + path);
		}
	}

	public static bool? IsPathRootedOrNull(string path)
	{
		try
		{
			return Path.IsPathRooted(path);
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	/// <summary>
	/// The prefix match ignores case and the separators left after it are trimmed, so parent "C:\a"
	/// and child "c:\A\b.txt" give "b.txt"; a child outside the parent throws.
	/// </summary>
	public static string StripPrefix(string parent, string child)
	{
		if (!child.StartsWith(parent, StringComparison.InvariantCultureIgnoreCase))
			throw new Exception(child + " does not start with " + parent);
		return child.Substring(parent.Length).TrimStart('\\', '/');
	}

	public static string GetRelativePath2(string sourcePath, string targetPath, bool shortenPaths = false)
	{
		try
		{
			// A bare drive such as "D:" gets a backslash so it is taken as that drive's root
			// rather than as a drive-relative path.
			if (targetPath.Length == 2 && targetPath.EndsWith(":"))
				targetPath += "\\";

			// Relative targets are returned unchanged, without resolving them against sourcePath.
			if (!Path.IsPathRooted(targetPath))
				return targetPath;
			char[] slashChars = { '/', '\\' };
			sourcePath = Path.GetFullPath(sourcePath);
			targetPath = Path.GetFullPath(targetPath);
			if (shortenPaths)
			{
				sourcePath = GetShortPath(sourcePath);
				targetPath = GetShortPath(targetPath);
			}
			// Example: "C:\a\b" against "C:\a\c\d" splits into [C:,a,b] and [C:,a,c,d]; two
			// components match, so one ".." is added, then "c" and "d", giving "..\c\d".
			var dirs1 = sourcePath.Split(slashChars, StringSplitOptions.RemoveEmptyEntries);
			var dirs2 = targetPath.Split(slashChars, StringSplitOptions.RemoveEmptyEntries);
			int i;
			for (i = 0; i < Math.Min(dirs1.Length, dirs2.Length); i++)
				if (string.Compare(dirs1[i], dirs2[i], true) != 0)
					break;
			// With no shared first component, such as different drives, there is no relative form,
			// so the absolute target is returned.
			if(i == 0)
				return Path.GetFullPath(targetPath);
			string retVal = "";
			for(int j = i; j < dirs1.Length;j++)
				retVal = Path.Combine(retVal, "..");
			for(int j = i; j < dirs2.Length; j++)
				retVal = Path.Combine(retVal, dirs2[j]);
			// Identical paths add no components and are reported as ".".
			if (retVal == "")
				retVal = ".";
			return retVal;
		}
		catch(Exception ex)
		{
			// Any failure is rethrown with both paths in the message and the original exception as
			// the inner one.
			throw new System.Reflection.TargetInvocationException("GetRelativePath('" + sourcePath + "', '" + targetPath + "') failed - " + ex.Message, ex);
		}
	}

	public static string SanitizeName(string s, SanitizeOptions separatorPolicy = SanitizeOptions.Default)
	{
		if (s == null)
			return "";
		var chars = s.ToCharArray();
		// Identifier mode keeps only ASCII letters and digits; it is matched by equality, not
		// tested as a flag.
		if (separatorPolicy == SanitizeOptions.Identifier)
		{
			for (int i = 0; i < chars.Length; i++)
				if (chars[i] < 'a' || chars[i] > 'z')
					if (chars[i] < 'A' || chars[i] > 'Z')
						if (chars[i] < '0' || chars[i] > '9')
							chars[i] = '_';
		}
		else
		{
			var illegalChars = "<>:| ;&=";
			// Flags are tested bitwise, so Default (Basic plus Separators) also replaces slashes
			// and Extended adds parentheses as well.
			if ((separatorPolicy & SanitizeOptions.Separators) == SanitizeOptions.Separators)
				illegalChars += "\\/";
			if ((separatorPolicy & SanitizeOptions.Parentheses) == SanitizeOptions.Parentheses)
				illegalChars += "()";
			if ((separatorPolicy & SanitizeOptions.Spaces) == SanitizeOptions.Spaces)
				illegalChars += " ";

			for (int i = 0; i < chars.Length; i++)
				if (illegalChars.IndexOf(chars[i]) != -1)
					chars[i] = '_';
				else if ((chars[i] < 32 || chars[i] >= 127))
					chars[i] = '_';
		}
		return new string(chars);
	}

	public static string GetFullPathOrNull(string path)
	{
		try
		{
			if (path == null)
				return null;
			return Path.GetFullPath(path);
		}
		catch
		{
			return null;
		}
	}

	public static bool ArePathsEqual(string file1, string file2)
	{
		return PathUtil.PathsEqual(file1, file2, MeldeTia.Tools.PathSemanticsFlags.Default);
	}

	/// <summary>
	/// Only NotSupportedException is rewrapped with the path; other exceptions from
	/// Path.GetFullPath pass through.
	/// </summary>
	public static string GetFullPathOrThrow(string path)
	{
		try
		{
			return Path.GetFullPath(path);
		}
		catch (NotSupportedException)
		{
			throw new NotSupportedException("Unsupported path format: " + path);
		}
	}

	/// <summary>
	/// Rebuilds the path with on-disk casing by recursing up to the root and, at each level, taking
	/// the name the parent directory lists for the entry; the root itself is upper-cased, and a
	/// missing path or any failure returns the input unchanged.
	/// </summary>
	public static string GetExactCase(string fileOrDirPath)
	{
		try
		{
			if (!File.Exists(fileOrDirPath) && !Directory.Exists(fileOrDirPath))
				return fileOrDirPath;
			var di = new DirectoryInfo(fileOrDirPath);
			if (di.Parent != null)
				return Path.Combine(GetExactCase(di.Parent.FullName), di.Parent.GetFileSystemInfos(di.Name)[0].Name);
			else
				return di.Name.ToUpper();
		}
		catch
		{
			return fileOrDirPath;
		}
	}

	public static string GetShortPath(string somePath)
	{
		if (somePath == null)
			return null;
		// The native call is made only for paths containing a space.
		if (somePath.IndexOf(' ') == -1)
			return somePath;
		try
		{
			StringBuilder path = new StringBuilder(512);
			// A zero return signals failure; that case and any exception fall through to returning
			// the input.
			if (GetShortPathName(somePath, path, path.Capacity) != 0)
				return path.ToString();
		}
		catch
		{
		}
		return somePath;
	}

	public static bool IsRootedSafe(string path)
	{
		try
		{
			if (string.IsNullOrEmpty(path))
				return false;
			return Path.IsPathRooted(path);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// The first component is kept even when null or empty; later null or empty components are
	/// skipped, and a rooted later component replaces everything before it, as Path.Combine does.
	/// </summary>
	public static string CombineAll(params string[] Paths)
	{
		if (Paths.Length == 0)
			throw new ArgumentException("No path components provided");
		string combined = Paths[0];
		foreach(var r in Paths.Skip(1))
			if(!r.IsNullOrEmpty())
				combined = Path.Combine(combined, r);
		return combined;
	}

	public static string GetFileName(string path)
	{
		if (path == null)
			return null;
		int lastSlash = path.LastIndexOfAny(new[] { '\\', '/' });
		if (lastSlash == -1)
			return path;
		return path.Substring(lastSlash + 1);
	}

	public static string GetDirectoryPart(string path)
	{
		if (path == null)
			return null;
		int lastSlash = path.LastIndexOfAny(new[] { '\\', '/' });
		if (lastSlash == -1)
			return "";
		// Trailing separators are trimmed, so "a//b" gives "a", and "/x" gives "".
		return path.Substring(0, lastSlash).TrimEnd('\\', '/');
	}

	public static bool IsSamePath(string s1, string s2)
	{
		// Two null-or-empty values count as the same path; one alone never matches.
		if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
			return string.IsNullOrEmpty(s1) == string.IsNullOrEmpty(s2);
		try
		{
			// Full paths are compared ignoring case; if either cannot be resolved, the raw strings
			// are compared the same way.
			return StringComparer.InvariantCultureIgnoreCase.Compare(GetFullPathOrThrow(s1), GetFullPathOrThrow(s2)) == 0;
		}
		catch
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(s1, s2) == 0;
		}
	}

	public static string GetCommonDirectory(IEnumerable<string> files)
	{
		var common = KeyValueSplitter.GetCommonPrefix(files, true);
		if (!string.IsNullOrEmpty(common))
		{
			// The prefix is cut back to its last separator so a partly shared name is dropped:
			// "/src/abc.c" and "/src/abd.c" share "/src/ab" and give "/src"; no prefix or no
			// separator in it gives null.
			var b = common.LastIndexOfAny(new[] { '/', '\\' });
			if (b != -1)
				return common.Substring(0, b);
		}
		return null;
	}

	public static string CombineWithDirectoryOf(string oldPath, string newFileName)
	{
		return Path.Combine(Path.GetDirectoryName(oldPath), newFileName);
	}

	/// <summary>
	/// Values 1 to 8 are combinable flags; Default is 5 (Basic plus Separators) and Extended is 7
	/// (adding Parentheses), while Identifier selects a separate mode.
	/// </summary>
	public enum SanitizeOptions
	{
		Basic = 1,
		Parentheses = 2,
		Separators = 4,
		Spaces = 8,
		Default = 5,
		Extended = 7,
		Identifier = 65535,
	}
}
