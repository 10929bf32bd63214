/// <summary>
/// A check that runs when a project is loaded. Each problem it finds is bound to the context with
/// a prompt that offers to repair it.
/// </summary>
internal interface IResolver2
{
	CheckOutcome Resolve(IDataSourceContext context);
}
