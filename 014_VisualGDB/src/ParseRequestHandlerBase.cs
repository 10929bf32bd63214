/// <summary>
/// Turns a ParseContext2 into ParseResults and takes a boolean force option.
/// </summary>
public interface ParseRequestHandlerBase
{
  ParseResults ParseFile(ParseContext2 context, bool force);
}
