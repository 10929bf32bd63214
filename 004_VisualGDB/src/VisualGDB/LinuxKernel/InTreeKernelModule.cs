namespace VisualGDB.LinuxKernel
{
  /// <summary>
  /// A kernel module that is built inside the kernel tree of a kernel project; the kernel debug
  /// settings page lists them (LinuxKernelDebugSettingsPage.ProvideKernelModuleList) for the
  /// session settings control.
  /// </summary>
  public class InTreeKernelModule
  {
  }
}
