using System.Windows.Media;

/// <summary>
/// The font that the IDE's command windows use, for the terminals that the package's tool windows
/// host (TerminalHostBase.ApplyTerminalAppearance).
/// </summary>
public class TerminalAppearance
{
	public Typeface FontFamily;
	public double FontSize;
}
