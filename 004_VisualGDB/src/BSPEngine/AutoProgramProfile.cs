namespace BSPEngine
{
	/// <summary>
	/// How a debug method skips programming the FLASH memory when it already holds the program:
	/// when the condition holds, the startup command that the regular expression matches is the
	/// programming one, and the variables set before the commands run depend on whether the
	/// program must be written.
	/// </summary>
	public class AutoProgramProfile
	{
		public Condition AutoProgramCondition;
		public string ProgramCommandRegex;
		public PropertyDictionary.KeyValue[] VarsToProgram;
		public PropertyDictionary.KeyValue[] VarsToSkip;
	}
}
