/// <summary>
/// How the values of a statement rule's statements (the arguments after its format) are laid
/// out: single named values first ('subformat: %name' or '%name=A|B' with the choices), then the
/// list of the rest ('@name'), split by keyword groups ('groups: PRIVATE PUBLIC'). A statement
/// whose values were all removed is deleted when DeleteOnEmpty is set.
/// </summary>
public class FormatSpec
{
	public SubformatComponent[] Items = new SubformatComponent[0];
	public string SlaveList;
	public GroupDescriptor[] Groups;
	public bool DeleteOnEmpty;
}
