/*
 * Renders a nested hierarchy as indented text: locations, their snapshots, modules, then files,
 * each line tagged with a letter for its level.
 */
using ZalmeZa;
using ZalmeZa.Documents;
using System.IO;

public static class TreeDumper
{
  public static string Dump(SymbolLocations[] files)
  {
    var sb = new IndentedTextBuilder();

    foreach(var file in files)
    {
      sb.WriteLine(string.Format("[L] {0}", file));
      // Disposing the scope returned by Indent restores the previous depth, so each level's
      // children sit one step deeper.
      using (sb.Indent())
        foreach (var snapshot in file.Snapshots)
        {
          sb.WriteLine(string.Format("[A] {0}", snapshot));
          using (sb.Indent())
            foreach (var module in snapshot.Modules)
            {
              sb.WriteLine(string.Format("[P] {0}", module));
              using (sb.Indent())
              {
                foreach (var file2 in module.Files)
                {
                  sb.WriteLine(string.Format("[D] {0} ({1}, {2})", file2.File, file2.ErrorPositionIfMissing.Line + 1, file2.ErrorPositionIfMissing.CharOffset + 1));
                  // Only optional entries get an extra indented line naming the file of their
                  // MainFile.
                  if (!file2.IsOptional)
                    continue;
                  using (sb.Indent())
                    sb.WriteLine(string.Format("[S] {0}", file2.MainFile.File));
                }
              }
            }
        }
    }
    return sb.ToString();
  }
}
