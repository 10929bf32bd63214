using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GalleRio.CppEngine;
using System.Drawing;

namespace GalleRio.CppEngine
{
  /// <summary>
  /// Settings that apply to all completion lists and symbol tooltips within this code editor window.
  /// </summary>
  public struct CodeCompletionVisualSettings
  {
    /// <summary>
    /// These settings are shared by every completion list and tooltip in one editor window, so
    /// changing one affects all of them.
    /// </summary>
    public System.Drawing.Font Font;
    public System.Drawing.Color ListColor;
    public System.Drawing.Color ListTextColor;
    public System.Drawing.Color SelectedTextBackground;
    public System.Drawing.Color SelectedTextColor;
    public System.Drawing.Color ToolTipColor;
    public System.Drawing.Color ToolTipFrame;
    public System.Drawing.Color ToolTipText;
    public System.Drawing.Color HyperlinkColor;
  }
}
