namespace BSPEngine
{
	/// <summary>
	/// How the toolchain's programs take quoted arguments: as Windows programs do (Default), or as
	/// a Unix shell does (backslashes escape).
	/// </summary>
	public enum ArgumentEscapingMode
	{
		Default,
		Unix,
	}
}
