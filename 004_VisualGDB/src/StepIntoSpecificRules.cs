/// <summary>
/// The rules of the debugger's "step into specific" command (StepIntoSpecific.xml).
/// </summary>
public class StepIntoSpecificRules
{
}
