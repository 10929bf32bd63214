namespace VisualGDB.LinuxKernel
{
  /// <summary>
  /// Gives the kernel session settings control the build context of the kernel modules of the
  /// project (KernelSessionSettingsControl.ProjectContextProvider).
  /// </summary>
  internal interface IKernelModuleBuildContextProvider
  {
  }
}
