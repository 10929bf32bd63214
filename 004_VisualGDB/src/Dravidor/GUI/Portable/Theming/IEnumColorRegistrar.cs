/*
 * Registers an enum's colors under a path; flags govern duplicates and the zero member.
 */
using System;

namespace Dravidor.GUI.Portable.Theming
{
	public interface IEnumColorRegistrar
	{
		void RegisterEnum<TEnum>(string path, ColorRegistrationFlags flags) where TEnum : Enum;
	}
}
