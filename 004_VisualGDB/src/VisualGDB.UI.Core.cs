/*
 * Removes PATH folders that contain cygwin1.dll and writes the filtered PATH into a list of
 * environment-override records. Each folder's check result is cached in a shared static dictionary
 * under a lock. StubHelpers methods do nothing or return false.
 */
using System;
using System.Linq;

static class CygwinPathFixer
{
public static void RemoveCygwinFromPath(ref ZalmeZa.Commands.ModifiedEnvirionment recordSink)
{
System.Collections.Generic.HashSet<string> badFolders = null;

string origPath = System.Environment.GetEnvironmentVariable("PATH") ?? "";

lock (_cache)
{
foreach (string folder in origPath.Split(';'))
{
bool isBad;
try
{
// Only uncached folders hit the disk, and a folder whose check throws is cached as not containing
// the DLL.
if (!_cache.ExistsByDirectory.TryGetValue(folder, out isBad))
_cache.ExistsByDirectory[folder] = (isBad = System.IO.File.Exists(System.IO.Path.Combine(folder, "cygwin1.dll")));
}
catch
{
_cache.ExistsByDirectory[folder] = isBad = false;
}

if (isBad)
{
if (badFolders == null)
badFolders = new System.Collections.Generic.HashSet<string>();
badFolders.Add(folder);
}
}
}

// If no Cygwin folder is found, the sink stays untouched, even when it is null.
if (badFolders == null)
return;

// Except also drops duplicates, so "a;b;a" with b bad gives "a".
string fixedPath = string.Join(";", origPath.Split(';').Except(badFolders).ToArray()); 

var pathOverride = recordSink?.Records?.FirstOrDefault((r)=>r.VariableName?.ToUpper() == "PATH");

// A PATH override, matched case-insensitively, has each %PATH% in its value replaced with the
// filtered path.
if (pathOverride != null)
pathOverride.Value = pathOverride.Value.Replace("%PATH%", fixedPath);
else
{
if (recordSink == null)
recordSink = new ZalmeZa.Commands.ModifiedEnvirionment();
recordSink.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("PATH", fixedPath));
}
}

class CygwinDllCache
{
public System.Collections.Generic.Dictionary<string, bool> ExistsByDirectory = new System.Collections.Generic.Dictionary<string, bool>();
}

static CygwinDllCache _cache = new CygwinDllCache();
}
public class StubHelpers
{
public static void NoOp()
{ }
public static bool IsDisabled()
{ return false; }
}
