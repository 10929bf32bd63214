namespace BSPEngine
{
	/// <summary>
	/// Tool flags that a BSP adds to a project only where FlagCondition holds for the chosen
	/// device, its frameworks and their properties.
	/// </summary>
	public class ConditionalToolFlags
	{
		public Condition FlagCondition;
		public ToolFlags Flags;
	}
}
