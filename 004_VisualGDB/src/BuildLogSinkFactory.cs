public static class BuildLogSinkFactory {
    public static BuildLogContext CreateBuildLogSink(VisualGDB.AdvancedBuildLogSinkRequestType requestType, VisualGDB.VisualGDBProjectSettings2 settings, string logTitle = null) {
        ChannelOptions2 options = ChannelOptions2.None;
        // Read (the Memory Explorer link after a build) is added only for an embedded project;
        // otherwise the options stay None.
        if (ProjectKindDetector.IsEmbeddedProject(settings)) {
            options |= ChannelOptions2.Read;
        }
        // Null settings are tolerated: the file name, log mode and template file all become null.
        string savedFileName = settings?.SavedFileName;
        System.Nullable<VisualGDB.Backend.Subsystems.ProjectBuildLogMode> logMode = settings?.Build?.BuildLogMode;
        return new BuildLogContext(requestType, options, logTitle, savedFileName, logMode, settings?.BuildMessageTemplateFile);
    }
}
