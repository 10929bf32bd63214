/*
 * Disposable session for reading and writing HardwareRegister values, evaluating a sequence of
 * registers in one call, and returning bit fields. Events signal register and connection changes,
 * and flags report whether the session is attached or busy.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDBExpressions;

public interface IHardwareRegisterSession : IDisposable
{
	ExpressionValue ReadRegister(HardwareRegister register);
	bool WriteRegister(HardwareRegister register, ulong value);

	event EventHandler RegisterChanged;
	event EventHandler ConnectionChanged;
	bool IsAttached { get; }
	int RegisterCount { get; }
	void Refresh();
	BitField[] GetBitFields();
	bool IsBusy { get; }
	RegisterReadResult EvaluateRegisters(IEnumerable<HardwareRegister> registers);
}
