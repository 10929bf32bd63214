/*
 * Declares the request objects for debugger and source lookups. Each is a
 * ContextForwarder<ItemDescriptor> built from a ComponentContext, and each is tagged with an
 * Instrument category, a SymbolName description, or both. Most are plain field holders that
 * callers fill after construction. StepRequest turns its StepKind into a step mask and serializes
 * itself through DebugStateSerializer.MemoryChunkSerializer. SymbolDefinitionRequest checks its
 * fields and resolves its source file into a SymbolLoad.
 */
using System;
using ZalmeZa.Documents;

/// <summary>
/// The outer class carries the "debugger" tag, and each nested request adds its own "instrument" or
/// "evaluate" tag.
/// </summary>
[Instrument("debugger")]
public static class DebuggerRequests
{
	#region Custom requests

	[Instrument("instrument")]
	public class InstrumentBreakRequest : ContextForwarder<ItemDescriptor>
	{
		public string SessionKey;
		public int ThreadId;
		/// <summary>
		/// The constructor only hands the router to the base class, so SessionKey stays null and
		/// ThreadId stays 0 until the caller sets them.
		/// </summary>
		public InstrumentBreakRequest(ComponentContext router) : base(router)
		{ }
	}

	[Instrument("evaluate")]
	public class ThreadIndexRequest : ContextForwarder<ItemDescriptor>
	{
		[SymbolName("Thread index in thread table. For 'current thread', use -1 and don't query all threads.")]
		public int ThreadIndex;

		public ThreadIndexRequest(ComponentContext router) : base(router)
		{}
	}

	[Instrument("evaluate")]
	[SymbolName("Returns all threads. Only use when need information about threads other than the thread that caused the stop.")]
	public class AllThreadsRequest : ContextForwarder<ItemDescriptor>
	{
		public AllThreadsRequest(ComponentContext router) : base(router)
		{
			MeldeTia.Tools.MiscUtils.ThrowPlannedExceptionIfAvailable("Impl this");
		}
	}

	[Instrument("evaluate")]
	public class EvaluateRequest : ContextForwarder<ItemDescriptor>
	{
		public string Expression;
		/// <summary>
		/// Starts at -1 rather than 0, so an override that was never set can be told apart from
		/// thread index 0.
		/// </summary>
		public int ThreadIndexOverride = -1;

		[SymbolName("Zero-based frame index. Optional.")]
		public int FrameIndex;

		public EvaluateRequest(ComponentContext router) : base(router)
		{ }
	}

	[Instrument("evaluate")]
	public class ThreadCountRequest : ContextForwarder<ItemDescriptor>
	{
		public int ThreadCount;

		public ThreadCountRequest(ComponentContext router) : base(router)
		{}
	}

	[Instrument("instrument")]
	public class InstrumentRemoveRequest : ContextForwarder<ItemDescriptor>
	{
		public int ThreadId;

		public InstrumentRemoveRequest(ComponentContext router) : base(router)
		{}
	}

	[Instrument("evaluate")]
	public class StepRequest : ContextForwarder<ItemDescriptor>
	{
		public string Granularity;
		public StepGranularity StepKind;
		public int ThreadId;

		/// <summary>
		/// Folds the ten granularities into four one-bit masks, and any other value gives 0. For
		/// example, Statement and Line give 1, Address gives 2, Block and Module give 4, and
		/// Process gives 8. A cast such as (StepGranularity)10 falls to the default and returns 0.
		/// </summary>
		public static int GetStepMask(StepGranularity kind)
		{
			switch(kind)
			{
				case StepGranularity.Statement:
				case StepGranularity.Line:
					return 1;
				case StepGranularity.Instruction:
				case StepGranularity.Address:
					return 2;
				case StepGranularity.Function:
				case StepGranularity.Block:
				case StepGranularity.Module:
					return 4;
				case StepGranularity.Thread:
				case StepGranularity.Task:
				case StepGranularity.Process:
					return 8;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Reads only StepKind, so the flags follow whatever enum value is set on the request;
		/// StepKind = Address yields 2.
		/// </summary>
		public int GetStepFlags()
		{
			return GetStepMask(StepKind);
		}

		/// <summary>
		/// The chunk for index, StepKind, ThreadId and target is written before this request is
		/// visited with the same serializer. Because the serializer is created locally, each call
		/// starts from a new one.
		/// </summary>
		public void Execute(ConstrainedData target, int index)
		{
			DebugStateSerializer.MemoryChunkSerializer serializer = new DebugStateSerializer.MemoryChunkSerializer();
			serializer.WriteMemoryChunk(index, StepKind, ThreadId, target);
			serializer.Visit<ItemDescriptor>(this);
		}

		public StepRequest(ComponentContext router) : base(router)
		{ }

		/// <summary>
		/// The numeric order here does not match the mask order, because GetStepMask groups values
		/// across it: Module (8) maps to 4, while Thread (6) maps to 8.
		/// </summary>
		public enum StepGranularity
		{
			Statement = 0,
			Line = 1,
			Instruction = 2,
			Address = 3,
			Function = 4,
			Block = 5,
			Thread = 6,
			Task = 7,
			Module = 8,
			Process = 9,
		}
	}

	#endregion
}

/// <summary>
/// Unlike DebuggerRequests, this class and its nested requests carry no Instrument tag, only
/// SymbolName descriptions.
/// </summary>
public static class SourceRequests
{

	[SymbolName("Shows the definition of a symbol referenced in existing code.")]
	public class SymbolDefinitionRequest : ContextForwarder<ItemDescriptor>
	{
		public string Token;

		[SymbolName("Optional request type. Defaults to funcbody, looking up function body. Other supported types are listed in instructions.")]
		public string RequestType;

		[SymbolName("Specifies the source file where the token is located.")]
		public string SourceFile;

		[SymbolName("Specifies the line number (from the explicit '<N>:' label) where the token is located.")]
		public int LineNumber;

		[SymbolName("Entire line contents up to the end of the token. Only needed if the same line has multiple tokens with the same value. E.g. for 'node->next = next', disambiguation can be 'node->next' or 'node->next = next'")]
		public string Context;

		public SymbolDefinitionRequest(ComponentContext router) : base(router)
		{}

		/// <summary>
		/// Both field checks run before Result is used, so a missing token or file fails with
		/// ArgumentException without any lookup. LineNumber and Context pass through unchecked.
		/// </summary>
		public SymbolLoad ResolveSymbol(DocumentResolver Result)
		{
			if(string.IsNullOrEmpty(Token))
				throw new ArgumentException("Missing symbol token");

			if(string.IsNullOrEmpty(SourceFile))
				throw new ArgumentException("Symbol requests must include the referring file");

			// A null RequestType becomes "funcbody", but an empty string is passed on as is, since
			// ?? replaces only null.
			SymbolLoad.RawSymbolResolutionRequest Raw = new SymbolLoad.RawSymbolResolutionRequest(Token, SourceFile, LineNumber, RequestType ?? "funcbody", Context);

			DocumentPath Path = Result.GetPathByName(SourceFile);
			// If Result cannot map the name, the path is invalid and the call throws with the file
			// name in the message instead of building a SymbolLoad.
			if(!Path.IsValid)
				throw new ArgumentException("Unknown file name: " + SourceFile + ". Can only use files already shown in prior steps.");

			return new SymbolLoad(Raw, Path, Source);
		}
	}

	[SymbolName("Shows the entire function given the file and line. Only use it when you want to see code referred by the debugger, that is not already shown.")]
	public class FunctionSourceRequest : ContextForwarder<ItemDescriptor>
	{
		public string FilePath;

		public int LineNumber;

		public FunctionSourceRequest(ComponentContext router) : base(router)
		{}
	}

	[SymbolName("Reads the entire contents of a particular file.")]
	public class FileContentsRequest : ContextForwarder<ItemDescriptor>
	{
		public string FileName;

		public FileContentsRequest(ComponentContext router) : base(router)
		{}
	}
}
