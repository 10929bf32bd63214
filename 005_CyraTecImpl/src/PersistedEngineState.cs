using System;

/// <summary>
/// What the C/C++ engine keeps across a restart of its host (CppEngineProxy.SaveState and LoadState).
/// </summary>
[Serializable]
public struct PersistedEngineState
{
	public string EngineVersion;
	public string[] ProjectNames;
}
