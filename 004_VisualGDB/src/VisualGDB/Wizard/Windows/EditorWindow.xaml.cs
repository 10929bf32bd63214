/*
 * Describes a selectable language standard whose compiler option is merged into tool flags.
 */
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.WPF;

namespace VisualGDB.Wizard.Windows
{
	public class CLanguageStandard
	{
		public string Name;
		public string CompilerOption;
		public string MSBuildOption;
		
		public bool CPP = true;
		
		public override string ToString()
		{
			return Name;
		}
		public void Apply(ref BSPEngine.ToolFlags flags)
		{
			// An empty option leaves flags unchanged. Otherwise it goes into CFLAGS when CPP is
			// false, or CXXFLAGS by default.
			if (!string.IsNullOrEmpty(CompilerOption))
			{
				if (!CPP)
					flags = new BSPEngine.ToolFlags { CFLAGS = CompilerOption }.Merge(flags);
				else
					flags = new BSPEngine.ToolFlags { CXXFLAGS = CompilerOption }.Merge(flags);
			}
		}
	}
}
