namespace VendorSDKManager.GUI
{
    /// <summary>
    /// An SDK manager whose SDKs and tools live under one base directory that the user can change
    /// in SimpleSDKLocationSetupDialog.
    /// </summary>
    public interface SdkLocationSettings
    {
        /// <summary>
        /// The title of the location setup dialog.
        /// </summary>
        string SDKSetupDialogTitle { get; }

        /// <summary>
        /// The directory that holds the SDKs and tools now.
        /// </summary>
        string BaseDirectory { get; set; }

        /// <summary>
        /// The default directory for the SDKs and tools, restored by the dialog's reset link.
        /// </summary>
        string SDKsDirectory { get; }
    }
}
