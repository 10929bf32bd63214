/// <summary>
/// The explicit values fix ExpansionMode at 0, so a default ItemState is ExpansionMode.
/// </summary>
public enum ItemState
{
    ExpansionMode = 0,
    UserAction = 1
}
