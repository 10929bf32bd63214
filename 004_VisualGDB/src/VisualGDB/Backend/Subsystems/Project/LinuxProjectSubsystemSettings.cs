using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Project
{
    /// <summary>
    /// Settings of a Linux project (LinuxProjectSubsystemFactory, "com.visualgdb.project.linux"):
    /// the machine that builds it and, when it differs, the machine that runs it. A null
    /// DeploymentHost means the program runs on the build host.
    /// </summary>
    [XmlType("com.visualgdb.project.linux")]
    public class LinuxProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public RemoteHostSettings BuildHost;
        public RemoteHostSettings DeploymentHost;
        public bool SkipDeploymentTests;
        /// <summary>
        /// Directories uploaded to the build or deployment machine, each at its own triggers.
        /// </summary>
        public SynchronizedDirectory[] SynchronizedDirectories;
        /// <summary>
        /// Where the sysroot comes from when it is not the toolchain's own (the project's
        /// ISysrootProvider); null keeps the toolchain's.
        /// </summary>
        public SysrootSource AlternateSysrootSource;
        /// <summary>
        /// How the project's sources reach the build host when they are uploaded to it (null when
        /// they are not).
        /// </summary>
        public VisualGDBProjectHelpers.SourceTransferAction MainSourceTransferCommand;
        /// <summary>
        /// The folder that this computer and the build host share for the sources (null when the
        /// sources are not reached through a shared folder).
        /// </summary>
        public VisualGDB.Wizard.Linux.MountedDirectoryEntry MountInfo;
    }
}
