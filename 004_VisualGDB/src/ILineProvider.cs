/// <summary>
/// An object that has a node in the program's object tree; its log messages and services go
/// through that node (see LoggerExtensions).
/// </summary>
public interface ILineProvider
{
	DocumentHost SystematicNode { get; }
}
