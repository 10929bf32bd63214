using System;

/// <summary>
/// Which kinds of locations a reference query returns for an entity (ProjectCodeSense.GetReferences
/// and SharedResource.FindReferences pass it to the engine as an int).
/// </summary>
[Flags]
public enum FindOptions
{
	Declarations = 0x1,
	Definitions = 0x2,
	AllReferences = 0x4,
	All = Declarations | Definitions | AllReferences,
}
