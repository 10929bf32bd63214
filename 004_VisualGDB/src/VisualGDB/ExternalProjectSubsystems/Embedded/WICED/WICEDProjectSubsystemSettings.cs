namespace VisualGDB.ExternalProjectSubsystems.Embedded.WICED
{
    /// <summary>
    /// Settings of a WICED project: the project mode (GUID, header scan mode, source grouping) that
    /// the project creates, with a new ProjectGUID, when the file has none.
    /// </summary>
    public class WICEDProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public WICEDProjectModeSettings ProjectModeSettings;
    }
}
