namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>
	/// The forms of a real-time watch request: a name typed by the user, an RTOS thread, a raw
	/// ELF symbol, or a global entity picked in the code (by its Clang ID).
	/// </summary>
	public abstract class RealtimeWatchRequest : AdvancedWatchRequest
	{
		public class ByName : RealtimeWatchRequest
		{
			public string Name;
			public override string Text => Name;
		}

		public class ByThreadName : RealtimeWatchRequest
		{
			public string Name;
			public override string Text => Name;
		}

		public class ByRawSymbolName : RealtimeWatchRequest
		{
			public string RawSymbolName;
			public override string Text => RawSymbolName;
		}

		public class ByClangID : RealtimeWatchRequest
		{
			public string ClangGlobalID;
			public string DemangledName;
			public override string Text => DemangledName ?? ClangGlobalID;
		}
	}
}
