namespace BSPEngine
{
	/// <summary>
	/// Names the debug method that a project, a template or a FLASH patcher test uses, by the
	/// method's ID. A default value names no method (null ID).
	/// </summary>
	public struct DebugMethodReference
	{
		public string ID;
	}
}
