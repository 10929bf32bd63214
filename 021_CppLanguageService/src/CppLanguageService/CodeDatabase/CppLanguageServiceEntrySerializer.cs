using System;

namespace CppLanguageService
{
	/// <summary>
	/// STAND-IN at the boundary of the code-database engine: reads the replies of the engine
	/// (GlobalSymbolHandler) from their wire format, which no part holds. An empty reply reads as an
	/// empty value (an empty array, or an object with no fields set); any other reply cannot be read.
	/// </summary>
	public static class CppLanguageServiceEntrySerializer
	{
		public static T Deserialize<T>(byte[] data, int offset, SerializerSettings.Options options)
		{
			if (data == null || data.Length <= offset)
			{
				if (typeof(T).IsArray)
					return (T)(object)Array.CreateInstance(typeof(T).GetElementType(), 0);
				return Activator.CreateInstance<T>();
			}
			throw new NotSupportedException("The code database reply format is not available");
		}
	}
}
