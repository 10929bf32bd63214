/*
 * Sequential layout fixes the field order of the reparse tuning values that
 * ILanguageService.AdaptiveReparseSettings returns.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct ReparseSettings
{
	public bool Enabled;
	public int Delay, Threshold, MaxDepth, MinDepth;
}
