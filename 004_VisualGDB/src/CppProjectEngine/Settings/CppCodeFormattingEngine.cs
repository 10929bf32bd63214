/*
 * Selects which of two engines formats C++ code.
 */
using CppProjectEngine.Settings;
using MeldeTia;
using System.Security.Cryptography;

namespace CppProjectEngine.Settings
{
	public enum CppCodeFormattingEngine
	{
		DravidorFormat,
		ClangFormat,
	}
}
