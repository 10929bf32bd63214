/// <summary>
/// Generic operation contract whose only member is a parameterless Execute.
/// </summary>
public interface IBaseOperation<TCommonBase>
{
	void Execute();
}
