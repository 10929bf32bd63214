/// <summary>
/// The domain that a Xilinx wizard creates an application on (or creates): its name, the
/// processor it runs on, its operating system and the processor's architecture.
/// </summary>
public class DomainParameters
{
	public string Name;
	public string Processor;
	public string OS;
	public string Architecture;
}
