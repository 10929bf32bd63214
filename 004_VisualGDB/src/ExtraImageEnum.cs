using System;
using System.Drawing;

/// <summary>
/// An enum whose values a language service shows as extra images in the editor's image list,
/// with the function that gives each value its image (null for a value without one).
/// </summary>
public class ExtraImageEnum
{
    public readonly Type EnumType;
    public readonly Func<object, Image> GetImage;

    public ExtraImageEnum(Type enumType, Func<object, Image> getImage)
    {
        EnumType = enumType;
        GetImage = getImage;
    }

    public static ExtraImageEnum Create<_EnumType>(Func<_EnumType, Image> getImage) where _EnumType : struct
    {
        return new ExtraImageEnum(typeof(_EnumType), value => getImage((_EnumType)value));
    }
}
