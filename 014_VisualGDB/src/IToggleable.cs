/// <summary>
/// A single read-write flag that callers can both query and set.
/// </summary>
internal interface IToggleable
{
  bool IsActive { get; set; }
}
