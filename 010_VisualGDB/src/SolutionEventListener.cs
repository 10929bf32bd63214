/*
 * Subscribes to Visual Studio solution events and turns them into plain .NET events that other
 * code can handle. Subscribers should attach before Initialize is called, because Initialize
 * registers for solution callbacks and replays OnAfterOpenProject for each project already loaded.
 * That way handlers see existing projects the same way as later ones. OnAfterOpenProject sorts
 * each hierarchy into ProjectNode instances or hierarchies whose type GUID matches
 * ProjectTypeFilter, and raises the matching events. The advise cookie links Initialize to
 * Dispose, which unregisters only while a cookie is held.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;

internal class SolutionEventListener : IProjectEvents, IVsSolutionEvents, IDisposable
{
    /// <summary>
    /// Cookie returned by AdviseSolutionEvents; zero means not registered, and Dispose relies on
    /// that.
    /// </summary>
    uint m_adviseCookie;
    static public readonly Guid ProjectTypeFilter = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");
    IVsSolution m_Solution;

    /// <summary>
    /// Private backing delegates; the public events forward add and remove to them, and each raise
    /// checks for null so an event with no subscribers is skipped.
    /// </summary>
    event Action m_BuildStarted;
    event Action m_BuildFinished;
    event Action<IVsHierarchy, Project> m_ProjectOpened;
    event Action<Project> m_ProjectReady;
    event Action<CMakeProjectModel> m_HierarchyProjectOpened;
    event Action<IVsHierarchy, bool> m_HierarchyClosed;
    event Action<IVsHierarchy, bool> m_HierarchyOpened;

    public SolutionEventListener(IVsSolution solution)
    {
        m_Solution = solution;
    }

    public event Action BuildStarted { add {  m_BuildStarted += value; } remove { m_BuildStarted -= value; } }
    public event Action BuildFinished { add {  m_BuildFinished += value; } remove { m_BuildFinished -= value; } }
    public event Action<IVsHierarchy, Project> ProjectOpened { add { m_ProjectOpened += value; } remove { m_ProjectOpened -= value; } }
    public event Action<Project> ProjectReady { add { m_ProjectReady += value; } remove { m_ProjectReady -= value; } }
    public event Action<CMakeProjectModel> HierarchyProjectOpened { add { m_HierarchyProjectOpened += value; } remove { m_HierarchyProjectOpened -= value; } }
    public event Action<IVsHierarchy, bool> HierarchyClosed { add { m_HierarchyClosed += value; } remove { m_HierarchyClosed -= value; } }
    public event Action<IVsHierarchy, bool> HierarchyOpened { add { m_HierarchyOpened += value; } remove { m_HierarchyOpened -= value; } }

    public void Initialize()
    {
        m_Solution.AdviseSolutionEvents(this, out m_adviseCookie);
        // Copied into a local because GetProjectEnum takes the GUID by ref.
        Guid msbuildProject = ProjectTypeFilter;
        IEnumHierarchies hierarchies;

        if (ErrorHandler.Succeeded(m_Solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref msbuildProject, out hierarchies)))
        {
            if (hierarchies != null)
            {
                IVsHierarchy[] hierarchy = new IVsHierarchy[1];
                uint uiClauseFetched;
                // Fetches one hierarchy per call and stops on failure, an empty fetch or a null
                // entry. Each is replayed with fAdded 0, so HierarchyOpened reports false for
                // projects that were already loaded.
                while (ErrorHandler.Succeeded(hierarchies.Next(1, hierarchy, out uiClauseFetched)) && uiClauseFetched == 1 && hierarchy[0] != null)
                    OnAfterOpenProject(hierarchy[0], 0);

                // Raised once enumeration ends, and only when GetProjectEnum succeeded and
                // returned an enumerator.
                if (m_BuildStarted != null)
                    m_BuildStarted();
            }
        }
    }

    public int OnAfterCloseSolution(object pUnkReserved)
    {
        if (m_BuildFinished != null)
            m_BuildFinished();
        return 0;
    }

    public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
    {
        return 0;
    }

    public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
    {
        try
        {
            // ProjectNode hierarchies raise only HierarchyProjectOpened and return early, but the
            // finally block still raises HierarchyOpened for them.
            var engine = pHierarchy as ProjectNode;
            if (engine != null)
            {
                if (m_HierarchyProjectOpened != null)
                    m_HierarchyProjectOpened(engine.BusinessObject);
                return 0;
            }

            Guid typeGuid;
            pHierarchy.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);

            // ProjectOpened and ProjectReady fire only when the type GUID equals ProjectTypeFilter
            // and the root's automation object is an EnvDTE Project.
            if (typeGuid == ProjectTypeFilter)
            {
                object extObject = null;
                pHierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);
                Project projectDTE = extObject as Project;
                if (projectDTE != null)
                {
                    // ProjectOpened runs before ProjectReady, so ProjectReady handlers can count
                    // on ProjectOpened handlers having run.
                    if (m_ProjectOpened != null)
                        m_ProjectOpened(pHierarchy, projectDTE);
                    if (m_ProjectReady != null)
                        m_ProjectReady(projectDTE);
                }
            }
        }
        finally
        {
            // Runs for every hierarchy, after any project-specific events, even when one of those
            // handlers throws.
            if (m_HierarchyOpened != null)
                m_HierarchyOpened(pHierarchy, fAdded != 0);
        }

        return 0;
    }

    public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
    {
        if (m_BuildStarted != null)
            m_BuildStarted();
        return 0;
    }

    public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemaining)
    {
        if (m_HierarchyClosed != null)
            m_HierarchyClosed(pHierarchy, fRemaining != 0);
        return 0;
    }

    public int OnBeforeCloseSolution(object pUnkReserved)
    {
        return 0;
    }

    public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
    {
        return 0;
    }

    /// <summary>
    /// Returning 0 without touching pfCancel never vetoes a close.
    /// </summary>
    public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
    {
        return 0;
    }

    public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
    {
        return 0;
    }

    public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
    {
        return 0;
    }

    public void Dispose()
    {
        // Skips unadvising if Initialize never ran; resetting the cookie makes a second Dispose
        // call do nothing.
        if (m_adviseCookie != 0)
        {
            m_Solution.UnadviseSolutionEvents(m_adviseCookie);
            m_adviseCookie = 0;
        }
    }
}
