/*
 * Reads and rewrites the target API level in a properties file, using one regex that matches whole
 * lines such as target=android-N.
 */
using System.IO;
using System.Text.RegularExpressions;

class ProjectProperties
{
	private static Regex TargetRegex = new Regex(@"^target[ \t]*=[ \t]*android-([0-9]*)$");

	public static int ReadTargetApiLevel(string path)
	{
		try 
		{
			foreach (string strLine in System.IO.File.ReadAllLines(path))
			{
				Match match = TargetRegex.Match(strLine);
				if (match.Success)
					return int.Parse(match.Groups[1].ToString());
			}
			return 0;
		}
		catch
		{
			return 0;
		}
	}

	public static bool WriteTargetApiLevel(string path, int apiLevel)
	{
		try 
		{
			string[] lines = File.ReadAllLines(path);
			for (int i = 0; i < lines.Length; i++)
			{
				string strLine = lines[i];
				if (TargetRegex.Match(strLine).Success)
				{
					// The first matching line is rewritten without blanks. If no line matches,
					// nothing is added and the method returns false.
					lines[i] = string.Format("target=android-{0}", apiLevel);
					File.WriteAllLines(path, lines);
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
}
