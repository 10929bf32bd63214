/// <summary>
/// The application that a Xilinx wizard creates: its name, the Vitis template it starts from and
/// its language.
/// </summary>
public class AppParameters
{
	public string Name;
	public string Template;
	public string Language;
}
