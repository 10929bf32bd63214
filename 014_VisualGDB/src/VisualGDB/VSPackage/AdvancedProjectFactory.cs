/*
 * Creates Visual Studio projects from VisualGDB project files by loading their settings and
 * picking a project model from them. Embedded projects of an external subsystem that are not built
 * with CMake get a code-model project of the matching subsystem type. Everything else goes through
 * the CMake project service, falling back to a custom project when the CMake factory returns null.
 * Both services are created on first use and reused for later projects. Each result is wrapped in
 * a VirtualProjectNode whose COM IUnknown is returned to Visual Studio.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using System.Runtime.CompilerServices;
using Dravidor;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// This GUID is also passed to every VirtualProjectNode created below as the identity of this
    /// factory.
    /// </summary>
    [Guid("803FD0C6-D64E-4E16-9DC3-1DAEC859A3D2")]
    class AdvancedProjectFactory : IVsProjectFactory
    {
        private readonly VisualGDBPackageCommon _Package;
        CMakeProjectService _CmakeService;
        CodeModelProjectService _CodeModelProjectService;

        public AdvancedProjectFactory(VisualGDBPackageCommon package)
        {
            _Package = package;
        }

        /// <summary>
        /// Reports that any file can be created and returns S_OK, leaving rejection of unsupported
        /// settings to CreateProject.
        /// </summary>
        public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
        {
            pfCanCreate = 1;
            return 0;
        }

        public int CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags, ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
        {
            pfCanceled = 0;
            // The add-in must be initialized before settings are loaded and Implementation.Root is
            // handed to the services.
            _Package.EnsureAddInIsInitialized(false);

            var settings = SettingsLoader.LoadFromPath(new ProjectSettingsFileInfo(pszFilename));
            ProjectReference vsProject;

            // An external embedded subsystem that builds with CMake falls through to the CMake
            // branch instead.
            if ((settings.Project is ExternalEmbeddedProjectSubsystemSettings) && !(settings.Build is CMakeBuildSubsystemSettings))
            {
                if (_CodeModelProjectService == null)
                    _CodeModelProjectService = new CodeModelProjectService(new CodeModelProjectService.ConstructorParameters()
                    {
                        FileNodeType = typeof(CodeModelFileNode),
                        ProjectNodeType = typeof(CodeModelProjectNode),
                        SubselectionNodeType = typeof(CodeModelSubSelectionNode),
                        Package = Implementation.Root
                    });

                if (settings.Project is ESPIDFProjectSubsystemSettings)
                    vsProject = new ESPIDFExternalProject(_CodeModelProjectService, settings);
                else if (settings.Project is ArduinoProjectSubsystemSettings)
                    vsProject = new ArduinoProject(_CodeModelProjectService, settings);
                else if (settings.Project is MbedProjectSubsystemSettings)
                    vsProject = new MbedExternalProject(_CodeModelProjectService, settings);
                else if (settings.Project is WICEDProjectSubsystemSettings)
                    vsProject = new WICEDExternalProject(_CodeModelProjectService, settings);
                else if (settings.Project is XilinxVitisProjectSubsystemSettings)
                    vsProject = new XilinxMicroBlazeExternalProject(_CodeModelProjectService, settings);
                else
                    throw new Exception("Unknown project settings type: " + settings.Project?.GetType());
            }
            else
            {
                if (_CmakeService == null)
                    _CmakeService = new CMakeProjectService(new CMakeProjectService.ConstructorParameters()
                    {
                        CondeModelFileNodeType = typeof(CMakeFileNode),
                        CondeModelSubselectionType = typeof(CodeModelSubSelectionNode),
                        CodeModelProjectNodeType = typeof(CMakeProjectNode),
                        FolderLookupServiceType = typeof(HierarchyNodeLookupService),
                        DiffControllerType = typeof(VGBuildDiffController),
                        Root = Implementation.Root
                    });

                // If the CMake factory returns null, the settings are handed to the custom project
                // factory.
                vsProject = CMakeProjectFactory.TryCreateProject(_CmakeService, settings, null) ?? CustomProjectFactory.CreateProject(_CmakeService, settings, null);
            }

            VirtualProjectNode linked = new VirtualProjectNode(vsProject, typeof(AdvancedProjectFactory).GUID, _Package);
            // GetIUnknownForObject returns an interface pointer with an added reference, which
            // Visual Studio releases.
            ppvProject = Marshal.GetIUnknownForObject(linked);
            return 0;
        }

        /// <summary>
        /// The site is ignored and S_OK is returned.
        /// </summary>
        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            return 0;
        }

        /// <summary>
        /// Nothing is released here; S_OK is returned.
        /// </summary>
        public int Close()
        {
            return 0;
        }
    }
}
