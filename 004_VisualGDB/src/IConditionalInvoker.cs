/*
 * Contract that reports through a bool whether it invoked an action for a target.
 */
using System;

public interface IConditionalInvoker
{
	bool TryInvoke(object target, Action action);
}
