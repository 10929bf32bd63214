/*
 * Tracks one stack frame of one thread and uses a temporary address breakpoint to stop at the code
 * address recorded for it. Arm captures the frame's address and function name, plus the caller's
 * address when starting from the caller. BeginCheck then places the breakpoint on a worker thread,
 * and OnStopped checks each later stop against the captured frame. The state and
 * temporaryBreakpoint fields are shared between these worker threads, so no breakpoint is placed
 * unless Arm has run first.
 */
using System.Threading;
using GDBController;

internal class DebugSession
{
	private class WorkaroundState
	{
		public ulong frameAddress;

		/// <summary>
		/// Zero means the code address is still unknown and must be searched for in the backtrace.
		/// </summary>
		public ulong targetAddress;

		public int threadId;

		public string functionName;
	}

	private bool isArmed;

	private WorkaroundState state;

	private GdbSession2.BreakpointManager.Breakpoint2 temporaryBreakpoint;

	private void ReplaceTemporaryBreakpoint(GdbSession2 session, GdbSession2.BreakpointManager.Breakpoint2 breakpoint)
	{
		// Interlocked.Exchange hands the old breakpoint to exactly one caller, so it is deleted
		// only once even if two worker threads race.
		GdbSession2.BreakpointManager.Breakpoint2 previous = Interlocked.Exchange(ref temporaryBreakpoint, breakpoint);
		if (previous != null)
		{
			session.Options.DeleteBreakpoint(previous);
		}
	}

	public void BeginCheck(GdbSession2 session, int threadNumber)
	{
		// Nothing to do if the session was never armed or a breakpoint is already placed.
		if (!isArmed || temporaryBreakpoint != null)
		{
			return;
		}
		// A null handle means the session could not be acquired, and the check is skipped;
		// otherwise the handle is held until the worker thread finishes.
		CompletionHandle waiter = session.TryAcquireSession(false);
		if (waiter != null)
		{
			new Thread(() =>
			{
				using (waiter)
				{
					SetBreakpointAtTarget(session, threadNumber);
				}
			}).Start();
		}
	}

	private void SetBreakpointAtTarget(GdbSession2 session, int threadNumber)
	{
		WorkaroundState current = state;
		if (current != null && temporaryBreakpoint == null && current.threadId == threadNumber)
		{
			// When Arm captured frame 0, the address is found by matching both function name and
			// frame address in the backtrace; if several frames match, the last one wins.
			if (current.targetAddress == 0)
			{
				GdbDebugger.StackFrame2[] frames = session.GetStackFrames(threadNumber, false, false, -1, 0, default(CommandOptions2));
				if (frames != null)
				{
					foreach (GdbDebugger.StackFrame2 frame in frames)
					{
						if (frame.FunctionName != current.functionName)
						{
							continue;
						}
						GdbSession.StackFrame2 frameInfo = session.GetFrame(threadNumber, frame.Level, false, default(CommandOptions2));
						if (frameInfo != null && frameInfo.FrameAddress == current.frameAddress)
						{
							current.targetAddress = frame.Address;
						}
					}
				}
			}
			if (current.targetAddress != 0)
			{
				try
				{
					GdbSession2.BreakpointManager.Breakpoint2 breakpoint = session.Options.SetBreakpointAtAddress(current.targetAddress, false, false);
					ReplaceTemporaryBreakpoint(session, breakpoint);
					if (breakpoint != null)
					{
						// Only a successfully placed breakpoint returns early; missing state, an
						// unknown address, a null breakpoint or an exception all fall through to
						// reporting the stop.
						return;
					}
				}
				catch
				{
				}
			}
		}
		session.ReportStopOrDefault();
	}

	public void Arm(GdbSession2 session, int threadNumber, bool fromCaller)
	{
		isArmed = true;
		if (fromCaller)
		{
			// Level 1 is the caller, and its address becomes the breakpoint target at once.
			state = CaptureState(session, threadNumber, 1, true);
		}
		else
		{
			state = CaptureState(session, threadNumber, 0, false);
		}
	}

	public void OnStopped(GdbSession2 session, int threadNumber, KnownStopReason reason, int breakpointNumber)
	{
		if (temporaryBreakpoint != null)
		{
			CompletionHandle handle = session.TryAcquireSession(false);
			if (handle != null)
			{
				// The stop counts as clean only when it is a breakpoint stop whose number equals
				// the temporary breakpoint's.
				bool isCleanStop = reason == KnownStopReason.Breakpoint && breakpointNumber == temporaryBreakpoint.Number;
				new Thread(() =>
				{
					using (handle)
					{
						CheckStop(session, threadNumber, isCleanStop, handle);
					}
				}).Start();
				return;
			}
		}
		// Without a temporary breakpoint, or with no session handle, the session simply disarms.
		isArmed = false;
	}

	private void CheckStop(GdbSession2 session, int threadNumber, bool isCleanStop, CompletionHandle handle)
	{
		WorkaroundState current = state;
		if (isCleanStop && current != null && current.frameAddress != 0)
		{
			GdbSession.StackFrame2 topFrame = session.GetFrame(threadNumber, 0, false, default(CommandOptions2));
			// With a captured frame address of 0x1000 and a top frame at 0x0F00, the backtrace is
			// searched; if frame 0x1000 is still there, execution continues and the breakpoint
			// stays.
			if (topFrame != null && topFrame.FrameAddress < current.frameAddress)
			{
				GdbDebugger.StackFrame2[] frames = session.GetStackFrames(threadNumber, false, false, -1, 0, default(CommandOptions2));
				if (frames != null)
				{
					foreach (GdbDebugger.StackFrame2 frame in frames)
					{
						if (frame.FunctionName != current.functionName)
						{
							continue;
						}
						GdbSession.StackFrame2 frameInfo = session.GetFrame(threadNumber, frame.Level, false, default(CommandOptions2));
						if (frameInfo != null && frameInfo.FrameAddress == current.frameAddress)
						{
							handle.Continue();
							return;
						}
					}
				}
			}
		}
		// Every other outcome removes the breakpoint and disarms.
		ReplaceTemporaryBreakpoint(session, null);
		isArmed = false;
	}

	private static WorkaroundState CaptureState(GdbSession2 session, int threadNumber, int frameLevel, bool recordAddress)
	{
		GdbSession.StackFrame2 frameInfo = session.GetFrame(threadNumber, frameLevel, false, default(CommandOptions2));
		if (frameInfo == null)
		{
			return null;
		}
		WorkaroundState result = new WorkaroundState
		{
			frameAddress = frameInfo.FrameAddress,
			threadId = threadNumber
		};
		GdbDebugger.StackFrame2[] frames = session.GetStackFrames(threadNumber, false, false, 1, frameLevel, default(CommandOptions2));
		if (frames == null || frames.Length == 0)
		{
			// A frame without backtrace data still yields state, but with no function name, so
			// later name matches fail.
			return result;
		}
		result.functionName = frames[0].FunctionName;
		if (recordAddress)
		{
			result.targetAddress = frames[0].Address;
		}
		return result;
	}
}
