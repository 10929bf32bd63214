using VisualGDB.Backend.Subsystems.Build.Make;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.QMake
{
    /// <summary>
    /// The build settings of a Qt project (QMakeBuildSubsystemBase): qmake makes the Makefile, then
    /// make builds it as for a Makefile project (the inherited settings name the Makefile, its
    /// configuration and the make command).
    /// </summary>
    [System.Xml.Serialization.XmlType("com.visualgdb.build.qmake")]
    public class QMakeBuildSubsystemSettings : MakeBuildSubsystemSettings
    {
        public CommandLineAction QMakeCommand;

        /// <summary>
        /// Appended to QMakeCommand's arguments before qmake runs.
        /// </summary>
        public string QMakeAdditionalArguments;

        /// <summary>
        /// Whether the source list of the .pro file is brought up to date before a build.
        /// </summary>
        public bool UpdateSourcesInQmakeFile;

        /// <summary>
        /// The folder of the project's generated files (moc, uic and the like).
        /// </summary>
        public string GeneratedFilesFolder;

        /// <summary>
        /// Whether the headers that a remote build generates are downloaded after it.
        /// </summary>
        public bool DownloadGeneratedHeaders;

        /// <summary>
        /// A copy that shares no command with this one (QMakeConfigurationManager changes the
        /// copy's configuration).
        /// </summary>
        public QMakeBuildSubsystemSettings Clone()
        {
            var result = (QMakeBuildSubsystemSettings)MemberwiseClone();
            result.QMakeCommand = QMakeCommand?.Clone();
            result.MakeCommandTemplate = MakeCommandTemplate?.Clone();
            return result;
        }
    }
}
