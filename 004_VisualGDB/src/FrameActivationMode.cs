/// <summary>
/// What activating a stack frame shows: its source (Source), its instructions (Disassembly), the
/// source where there is one and the instructions otherwise (Default), or only the frame's
/// selection in the call stack view (InCallStackViewOnly).
/// </summary>
public enum FrameActivationMode
{
	Default,
	Source,
	Disassembly,
	InCallStackViewOnly,
}
