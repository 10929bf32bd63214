/*
 * Reads a makefile's assignments into SettingNode statements, each with its source range. It also
 * looks assignments up by name, or inserts new ones. The constructor calls Synchronize.
 * FindOrCreateItem matches on name and, optionally, on operator. When creation is requested and
 * nothing matches, it inserts a new assignment placed relative to an optional fallback statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdtCoordinates = ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;

class SourceTokenProvider : StatementContainer<SettingNode, BuildEnvironment4>, IStatementList<SettingNode, BuildEnvironment4>, IItemIndex, IDisposable
{
  public SourceTokenProvider(IQueryBuilder builder, FileLocation location) : base(builder, location, null)
  {
    Synchronize();
  }

  protected override IEnumerable<SettingNode> ParseStatements(string[] lines)
  {
    var result=new List<SettingNode>();
    try
    {
      foreach (var assignment in new Makefile(this.FilePath.Path, lines).Lines.OfType<Makefile.Assignment>())
        if (lines.TryGet(assignment.EndLine) is string lastLine)
          result.Add(new SettingNode(this, assignment, new SdtCoordinates.SourceRange(new SdtCoordinates.SourceCoordinates(assignment.StartLine, 0), new SdtCoordinates.SourceCoordinates(assignment.EndLine, lastLine.Length)), null));
    }
    catch (Exception ex)
    {
      // On a parse failure the error is logged, and the nodes collected before it are still
      // returned.
      Diagnostics2.Log.Error(ex, "failed to parse " + this.FilePath);
    }
  
    return result;
  }

  protected override SettingNode CreateStatement(ParseContext2 context, BuildEnvironment4 environment, int line, out int offset)
  {
    // The new assignment has an empty value; its text form is inserted at the requested line.
    var assignment = new Makefile.Assignment(environment.Name, "", environment.Operator, 0, 0);
    var options = context.InsertLines(line, new[] { assignment.ToString() });
    offset = 0;
    return new SettingNode(this, assignment, default(ZalmeZa.Editor.Coordinates.SourceRange), options);
  }

  public SettingNode FindOrCreateItem(string name,Makefile.AssignmentOperator? kind,bool create, string fallbackName=null, InsertPosition position=InsertPosition.After)
  {
    // A null kind matches any operator; the first match wins.
    var existing=Statements.FirstOrDefault(x => x.ComponentName == name && (!kind.HasValue || kind == x.Kind));
    if (existing != null || !create)
      return existing;
    var fallback = fallbackName != null ? Statements.FirstOrDefault(x => x.ComponentName == fallbackName) : null;
    // An unknown fallback name leaves fallback null, and a missing kind becomes Simple.
    return InsertStatement2(position, fallback, new BuildEnvironment4{Name=name,Operator=kind??Makefile.AssignmentOperator.Simple}, out var unused);
  }

  public ItemValue GetItemValue(string name)
  {
    var item = Statements.FirstOrDefault(x => x.ComponentName == name);
    // An unknown name returns the default ItemValue.
    if (item == null)
      return default(ItemValue);
    return item.Variables;
  }
}
