/*
 * Constants and enums of a high-level debug protocol: a banner string, the protocol version,
 * packet types and reasons a target stops.
 */
namespace VisualGDB.Backend.CMakeDebugger
{
	static class HLDP
	{
		public const string Banner = "Dravidor High-Level Debug Protocol";
		public const int ProtocolVersion = 1;

		/// <summary>
		/// Values run in sequence from Invalid at zero, so inserting a member renumbers every
		/// packet type after it.
		/// </summary>
		public enum PacketType
		{
			Invalid,
			scError,
			scHandshake,
			csHandshake,
			scTargetStopped,
			scTargetRunning,
			csContinue,
			csStepIn,
			csStepOut,
			csStepOver,
			csBreakIn,
			csSetNextStatement,
			csTerminate,
			csDetach,
			csCreateExpression,
			scExpressionCreated,
			csQueryExpressionChildren,
			scExpressionChildrenQueried,
			csSetExpressionValue,
			scExpressionUpdated,
			/// <summary>
			/// This marker and AfterLastBreakpointRelatedCommand bracket the breakpoint packet
			/// values, so new breakpoint packets belong between them to fall inside that range.
			/// </summary>
			BeforeFirstBreakpointRelatedCommand,
			csCreateBreakpoint,
			csCreateFunctionBreakpoint,
			csCreateDomainSpecificBreakpoint,
			scBreakpointCreated,
			csDeleteBreakpoint,
			csUpdateBreakpoint,
			csQueryBreakpoint,
			scBreakpointQueried,
			scBreakpointUpdated,
			AfterLastBreakpointRelatedCommand,
			scDebugMessage,
			scTargetExited,
		}

		public enum TargetStopReason
		{
			InitialBreakIn,
			Breakpoint,
			BreakInRequested,
			StepComplete,
			UnspecifiedEvent,
			Exception,
		}
	}
}
