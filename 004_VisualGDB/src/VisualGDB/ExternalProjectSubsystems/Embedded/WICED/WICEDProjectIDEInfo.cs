namespace VisualGDB.ExternalProjectSubsystems.Embedded.WICED
{
    /// <summary>
    /// What a WICED project tells the IDE about a build it starts: the make arguments added to the
    /// usual ones ("download" for the download command of the project tree).
    /// </summary>
    public class WICEDProjectIDEInfo : ExternalEmbeddedSpecificIDEInfo
    {
        public string ExtraMakeArgs;
    }
}
