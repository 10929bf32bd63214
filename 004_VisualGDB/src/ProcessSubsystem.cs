/*
 * Its check always succeeds and asks for no partner projects; reset, processing and disposal do
 * nothing.
 */
using System;

class ProcessSubsystem : ProcessorBase, IDisposable
{
	public bool TryCheck(bool isXSC, out bool createPartnerProjects)
	{
		createPartnerProjects = false;
		return true;
	}

	public void Dispose()
	{
	}

	public void Reset()
	{
	}

	public void Process(string updateName, ref string toolchainName)
	{
	}
}
