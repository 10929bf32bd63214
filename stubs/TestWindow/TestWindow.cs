// Stand-in for the IDE test window's extensibility interfaces (namespaces
// Microsoft.VisualStudio.TestWindow.Extensibility and .Model): the test container discoverer that
// the core exports through MEF and the containers it reports. Only the members the core uses.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;

namespace Microsoft.VisualStudio.TestWindow.Extensibility.Model
{
    /// <summary>
    /// What a container deployed to an app container reports back.
    /// </summary>
    public interface IDeploymentData
    {
        string Source { get; }
    }
}

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    /// <summary>
    /// Finds the test containers (files the executor with ExecutorUri can run) of the open
    /// solution; raising TestContainersUpdated makes the test window ask again.
    /// </summary>
    public interface ITestContainerDiscoverer
    {
        Uri ExecutorUri { get; }
        IEnumerable<ITestContainer> TestContainers { get; }
        event EventHandler TestContainersUpdated;
    }

    /// <summary>
    /// One test container. The test window compares snapshots to see whether it changed.
    /// </summary>
    public interface ITestContainer
    {
        ITestContainerDiscoverer Discoverer { get; }
        string Source { get; }
        IEnumerable<Guid> DebugEngines { get; }
        FrameworkVersion TargetFramework { get; }
        Architecture TargetPlatform { get; }
        bool IsAppContainerTestContainer { get; }
        int CompareTo(ITestContainer other);
        IDeploymentData DeployAppContainer();
        ITestContainer Snapshot();
    }
}
