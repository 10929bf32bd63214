/// <summary>
/// What is to be done to one symbol in a project manipulation action that ActionStore records
/// (the kinds of action derive from it; two actions match when their bodies are equal).
/// </summary>
public abstract class ActionBody
{
}
