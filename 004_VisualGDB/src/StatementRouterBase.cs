/// <summary>
/// The common base of the rule tables built from rule definitions (the statement routers), so
/// that tables of different statement types can be held side by side.
/// </summary>
public abstract class StatementRouterBase
{
}
