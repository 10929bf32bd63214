/// <summary>
/// Contract for an object that carries out a single parameterless apply step.
/// </summary>
public interface IConfigApplier
{
	void Apply();
}
