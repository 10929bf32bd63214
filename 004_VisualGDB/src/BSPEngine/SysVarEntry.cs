namespace BSPEngine
{
	/// <summary>
	/// A system variable (such as $$SYS:BSP_ROOT$$) that a BSP defines for its projects.
	/// </summary>
	public class SysVarEntry
	{
		public string Key;
		public string Value;

		public override string ToString() => Key + "=" + Value;
	}
}
