/*
 * Plain data holder pairing a name and an enabled flag with four arrays of related items; it has
 * no behavior.
 */
using System.Windows.Forms;
using System.Web.UI.WebControls;
using UsbDriverTool;
using ZalmeZa;


public class ProjectInfo2
{
  public bool IsEnabled;
  public MemberInfo[] Entries;
  public string Name;
  public ParserDiagnostic[] Sections;
  public OutlineNode[] References;
}
