using System;
using BSPEngine;

/// <summary>
/// A data file that holds one serialized object; it is read on first use and kept. A missing
/// file gives the empty default (an object with no settings, an empty list).
/// </summary>
public class XmlResource<_Ty> : ResourcePath, IValueHolder<_Ty>
{
	readonly Lazy<_Ty> _Value;

	public XmlResource(string fileName)
		: base(fileName)
	{
		_Value = new Lazy<_Ty>(() => System.IO.File.Exists(FullPath) ? XmlTools.LoadObject<_Ty>(FullPath) : (_Ty)CreateDefault(typeof(_Ty)));
	}

	/// <summary>
	/// A file in a subdirectory, given as its path components (e.g. "Android", "AndroidEABIs.xml").
	/// </summary>
	public XmlResource(string[] pathComponents)
		: this(System.IO.Path.Combine(pathComponents))
	{
	}

	public _Ty Value => _Value.Value;

	protected override void WriteDefaultContents(string path)
	{
		XmlTools.SaveObject(CreateDefault(typeof(_Ty)), path);
	}

	internal static object CreateDefault(Type type)
	{
		if (type.IsArray)
			return Array.CreateInstance(type.GetElementType(), 0);
		return Activator.CreateInstance(type);
	}
}
