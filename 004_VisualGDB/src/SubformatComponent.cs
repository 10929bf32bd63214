/// <summary>
/// One single value of a statement rule's statements ('%name' in its subformat), with the values
/// it may take ('%name=ON[Yes]|OFF[No]': the value, then what it means) when they are fixed.
/// </summary>
public class SubformatComponent
{
	public string Name;
	public VariableModel.VariableSpec[] Selector;
}
