using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Stand-in: the ID of this computer that the evaluation models' service is given as the seat
/// (EvaluationProvider). The licence code's machine ID (Ciphers.cs MachineKeyDeriver) stays out of
/// the build as licence code and is not used; this is a plain per-computer ID that grants nothing:
/// the first 16 bytes of the SHA-256 of the computer's and the user's names.
/// </summary>
public class MachineIdProvider
{
	public byte[] GetMachineId()
	{
		using (var sha = SHA256.Create())
		{
			byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
			Array.Resize(ref hash, 16);
			return hash;
		}
	}
}
