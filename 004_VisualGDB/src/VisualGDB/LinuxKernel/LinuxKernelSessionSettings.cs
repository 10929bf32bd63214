namespace VisualGDB.LinuxKernel
{
  /// <summary>
  /// Settings of a debug session of a Linux kernel (KernelSessionSettingsControl).
  /// </summary>
  public class LinuxKernelSessionSettings
  {
    /// <summary>
    /// The modules that may be loaded by their base addresses, one list as the list editor shows
    /// it.
    /// </summary>
    public string AllowedToLoadPerBaseModules { get; set; }
  }
}
