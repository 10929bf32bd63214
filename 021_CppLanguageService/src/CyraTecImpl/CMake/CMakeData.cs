/*
 * Groups two public arrays, commands and built-in variables, whose entries each hold only a name
 * string.
 */
using Microsoft.Win32;
using Microsoft.VisualStudio;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;

namespace CyraTecImpl.CMake
{
	public class CMakeData
	{
		/// <summary>
		/// Both arrays stay null until assigned, since no constructor allocates them.
		/// </summary>
		public Command[] Commands;
		public Variable[] BuiltInVariables;

		public class Variable
		{
			public string Name;
		}

		public class Command
		{
			public string Name;
		}
	}
}
