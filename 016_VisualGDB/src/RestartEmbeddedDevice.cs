partial class AddIn
{
    internal class RestartEmbeddedDevice : ContextCommandBase
    {
        /// <summary>
        /// Set from outside this class. While it is null, the command is hidden and Execute does
        /// nothing.
        /// </summary>
        public GdbCompletionHost SessionWrapper;
        private AddIn Instance;
        public RestartEmbeddedDevice(AddIn parent) : base(parent.Package, ContextCommandId.RestartEmbeddedDevice)
        {
            Instance = parent;
        }

        public override void Execute(object obj)
        {
            SessionWrapper?.OnResetDevice();
        }

        protected override bool IsVisible(object contextObj, ref bool enabled)
        {
            // Shown only when the session's configuration is an MbedSettingsBase.
            return SessionWrapper?.Context?.Configuration is MbedSettingsBase;
        }
    }
}
