/// <summary>
/// What taking typed text did (IDeviceStream.Open): AdvanceCaret when the caret should move past
/// it.
/// </summary>
[System.Flags]
public enum FlagProcessResult
{
	None = 0,
	AdvanceCaret = 1,
}
