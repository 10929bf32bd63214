/*
 * Describes one test container file for the test explorer by its path, a source timestamp and the
 * last-write times of extra files, all fixed at construction. CompareTo uses those values to tell
 * whether two descriptions of the same path differ: path first, then source timestamp, then
 * whether the extra-file times match. Snapshot can return the instance itself because nothing
 * changes after the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using MeldeTia.Tools;

class DiscoveredTestContainer : ITestContainer
{
    readonly ITestContainerDiscoverer m_Discoverer;
    readonly DateTime m_SourceTimestamp;
    /// <summary>
    /// The single debug engine offered for every container of this type.
    /// </summary>
    readonly IEnumerable<Guid> m_DebugEngines = new Guid[] { VisualGDB.GDBDebugEngine.GUID };
    readonly string m_Source;
    /// <summary>
    /// One entry per extra file that existed at construction, in input order, so a file that
    /// appears or disappears later changes the array length.
    /// </summary>
    DateTime[] m_ExtraSourceTimestamps;

    public DiscoveredTestContainer(ITestContainerDiscoverer discoverer, DateTime sourceTimestamp, string source, string[] extraSources)
    {
        m_Discoverer = discoverer;
        m_SourceTimestamp = sourceTimestamp;
        m_Source = source;
        // Paths missing on disk are dropped before their times are read, so they add no entry at
        // all.
        m_ExtraSourceTimestamps = extraSources.EnsureNotNull().Where(x => File.Exists(x)).Select(TimeOf).ToArray();
    }

    /// <summary>
    /// Falls back to DateTime.MinValue when reading the time throws, for example if the file is
    /// removed between the Exists check and the read, so one bad file cannot fail construction.
    /// </summary>
    static DateTime TimeOf(string path)
    {
        try
        {
            return File.GetLastWriteTime(path);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    public IEnumerable<Guid> DebugEngines
    {
        get { return m_DebugEngines; }
    }

    public ITestContainerDiscoverer Discoverer
    {
        get { return m_Discoverer; }
    }

    public bool IsAppContainerTestContainer
    {
        get { return false; }
    }

    public string Source
    {
        get { return m_Source; }
    }

    public FrameworkVersion TargetFramework
    {
        get { return FrameworkVersion.None; }
    }

    public Architecture TargetPlatform
    {
        get { return Architecture.Default; }
    }

    public int CompareTo(ITestContainer obj)
    {
        int rc = Source.CompareTo(obj.Source);

        if (rc != 0)
            return rc;

        DiscoveredTestContainer o = obj as DiscoveredTestContainer;

        // A container of another type with the same path always sorts as less than this one.
        if (o == null)
            return -1;

        rc = m_SourceTimestamp.CompareTo(o.m_SourceTimestamp);

        if (rc != 0)
            return rc;

        if (o.m_ExtraSourceTimestamps == null || m_ExtraSourceTimestamps == null)
            return object.ReferenceEquals(o.m_ExtraSourceTimestamps, m_ExtraSourceTimestamps) ? 0 : 1;

        // Equal sequences give 0; any difference in count or value gives 1, with no ordering
        // between the two.
        return o.m_ExtraSourceTimestamps.SequenceEqual(m_ExtraSourceTimestamps) ? 0 : 1;
    }

    public IDeploymentData DeployAppContainer()
    {
        return null;
    }

    public ITestContainer Snapshot()
    {
        return this;
    }
}
