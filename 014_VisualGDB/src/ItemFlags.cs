/// <summary>
/// Power-of-two flags from 1 to 1024, with Any as -1, which has all bits set.
/// </summary>
public enum ItemFlags
{
  Any = -1,
  Flag1 = 1,
  Flag2 = 2,
  Flag4 = 4,
  Flag8 = 8,
  Flag16 = 16,
  Flag32 = 32,
  Flag64 = 64,
  Flag128 = 128,
  Flag256 = 256,
  Flag512 = 512,
  Flag1024 = 1024,
}
