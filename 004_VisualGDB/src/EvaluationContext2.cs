using ZalmeZa.Commands;

/// <summary>
/// Where an evaluated toolchain will run: the transport of the build machine (the default one
/// is this computer).
/// </summary>
public struct EvaluationContext2
{
	public readonly TransportType Transport;

	public EvaluationContext2(TransportType transport)
	{
		Transport = transport;
	}
}
