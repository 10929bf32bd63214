/// <summary>
/// Only the two listed types are registered as concrete forms of this contract.
/// </summary>
[Subtypes(typeof(RegisterBlockInfo), typeof(RegisterBlockRange))]
public interface IRegisterBlock
{
	uint RegisterCount { get; set; }
	uint RegisterSize { get; set; }
	ulong StartAddress { get; set; }
	ulong EndAddress { get; set; }
	ulong Stride { get; set; }
	ulong LowerBound { get; set; }
	ulong UpperBound { get; set; }
	ulong DefaultValue { get; set; }
	/// <summary>
	/// Returns a separate block so edits to the copy leave this one unchanged.
	/// </summary>
	IRegisterBlock Duplicate();
}
