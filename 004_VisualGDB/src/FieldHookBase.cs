using System.Reflection;

/// <summary>
/// Hooks into the reading and writing of one settings field: the serializer hands each the field
/// and its value, which the hook may replace or carry elsewhere.
/// </summary>
public interface FieldHookBase
{
	void ReadValue(FieldInfo field, ref object value);

	void WriteValue(FieldInfo field, ref object value);
}
