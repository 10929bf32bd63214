/// <summary>
/// What a terminal endpoint connects through: each call makes a new, not yet opened, session.
/// </summary>
public interface IEndpointContent
{
	ISerialSession CreateConnection();
}
