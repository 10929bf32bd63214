/// <summary>
/// Prompt with a title, fixed choices, a settable selection and a last known value.
/// </summary>
public interface IChoicePrompt
{
	string Title { get; }
	string[] Choices { get; }
	string Selection { get; set; }
	string LastKnownValue { get; }
}
