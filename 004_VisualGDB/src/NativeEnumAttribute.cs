using System;

/// <summary>
/// Names the native (C++) enum whose values a managed enum mirrors by position, such as
/// "clang::CodeCompletionContext::Kind".
/// </summary>
[AttributeUsage(AttributeTargets.Enum)]
public class NativeEnumAttribute : Attribute
{
    public readonly string NativeName;

    public NativeEnumAttribute(string nativeName)
    {
        NativeName = nativeName;
    }
}
