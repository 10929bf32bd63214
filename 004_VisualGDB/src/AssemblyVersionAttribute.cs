using System;

/// <summary>
/// Identifies the expected VisualGDB version of this assembly.
/// </summary>
[AttributeUsage (AttributeTargets.Assembly)]
public class AssemblyVersionAttribute : Attribute {
	/// <summary>
	/// The version text is accepted but not stored, so it cannot be read back.
	/// </summary>
	public AssemblyVersionAttribute (string Version) {
	}
}
