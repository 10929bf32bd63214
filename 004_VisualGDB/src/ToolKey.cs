using System;
using VisualGDB.ExternalProjectSubsystems.Embedded;

/// <summary>
/// Which Python a client asks for: the kind of SDK and the SDK's version. Clients with equal
/// keys are served by the same Python.
/// </summary>
public readonly struct ToolKey : IEquatable<ToolKey>
{
	public readonly PythonClientType Type;
	public readonly string Version;

	public ToolKey(PythonClientType type, string version)
	{
		Type = type;
		Version = version;
	}

	public bool Equals(ToolKey other) => Type == other.Type && Version == other.Version;

	public override bool Equals(object obj) => obj is ToolKey other && Equals(other);

	public override int GetHashCode() => ((int)Type * 397) ^ (Version?.GetHashCode() ?? 0);

	public override string ToString() => Version == null ? Type.ToString() : Type + " " + Version;
}
