/// <summary>
/// Handles one request type derived from RequestBase and returns a ResponseBase.
/// </summary>
public interface IRequestHandler<TRequest> where TRequest : RequestBase
{
    ResponseBase Handle(TRequest request);
}
