using System;

/// <summary>
/// Names the two classes that lay out an ELF structure in a file: the first for 32-bit files, the
/// second for 64-bit ones. ElfBase.GetReader picks one of them by the file's class.
/// </summary>
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public class SubtypesAttribute : Attribute
{
	public readonly Type Type32;
	public readonly Type Type64;

	public SubtypesAttribute(Type type32, Type type64)
	{
		Type32 = type32;
		Type64 = type64;
	}

	public Type Select(bool is64Bit) => is64Bit ? Type64 : Type32;
}
