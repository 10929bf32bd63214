/// <summary>
/// An IDE that keeps tutorials made from AI sessions; the host hands it in as the AI engine's IDE
/// when it has one.
/// </summary>
public interface IIDETutorialSupport
{
	void RegisterTutorial(AttachedTutorial tutorial);
}
