namespace BSPEngine
{
	/// <summary>
	/// A file of a BSP or framework package that a project gets only on a condition (the file
	/// path may hold the package's root variables, such as $$SYS:BSP_ROOT$$).
	/// </summary>
	public class FileCondition
	{
		public string FilePath;
		public Condition ConditionToInclude;
	}
}
