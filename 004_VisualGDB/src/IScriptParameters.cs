/// <summary>
/// Where the scripts of a script-debugging session (Python) come from on the target.
/// </summary>
internal interface IScriptParameters
{
}
