using System.Xml.Schema;
using System.Xml.Serialization;
using ZalmeZa;
using ZalmeZa.Commands;
using System.IO;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Core.CMakeClient;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDBProjectHelpers;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public class SccInformation
	{
		public string ProjectName;				//Project name - passed to SccProjectInfo. Seems unused by MSVC and only makes sense when connecting to external providers.
		public string AuxPath;						//Path to project or solution php1y. Used to locate the Visual SouSafe bootstrap file (look for <PlugInData SCCProvider='SCC'><SCC ... bootstrapPackage='$/<projectname>/vssver.scc' at the end of this file)
		public string LocalPath;					//Local path to the project (substituted for paths in the SCC provider). Usually equal to the project path.
		public string Provider;						//Special provider to use. Usually craft it like '{<GUID>}SccProvider'.
	}
}
