/// <summary>
/// Supplies an array of DynamicMenuItem objects through a read-only property.
/// </summary>
internal interface ItemProvider
{
  DynamicMenuItem[] Items { get; }
}
