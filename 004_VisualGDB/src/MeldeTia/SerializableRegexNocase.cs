/*
 * A SerializableRegex that sets IsCaseInsensitive when it is constructed.
 */
using System.Windows;

namespace MeldeTia
{
	public class SerializableRegexNocase : SerializableRegex
	{
		public SerializableRegexNocase()
		{
			IsCaseInsensitive = true;
		}
	}
}
