/*
 * Raises a big-endian byte string to a power with a 2-bit windowed square-and-multiply loop over
 * Digest numbers, and derives a 16-byte identifier from salted SHA-256 hashes of the Windows
 * MachineGuid and the current user's SID. The hashes are computed once in the MachineKeyDeriver
 * constructor and read by ComputeMachineId. Two attribute types are also declared.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

internal class ModPowHelper
{
	/// <summary>
	/// Reads big-endian 4-byte groups into words with the first group stored last, so index 0 holds
	/// the least significant word; bytes 00 00 00 01 00 00 00 02 give {2, 1}, and leftover bytes
	/// past a multiple of four are dropped.
	/// </summary>
	public static uint[] BytesToWords(byte[] data, int offset = 0, int count = int.MaxValue)
	{
		count = Math.Min(count, data.Length - offset);
		uint[] words = new uint[count / 4];
		for (int i = 0; i + 4 <= count; i += 4)
			words[words.Length - 1 - i / 4] = data[offset + i + 3] | (uint)data[offset + i + 2] << 8 | (uint)data[offset + i + 1] << 16 | (uint)data[offset + i] << 24;

		return words;
	}

	/// <summary>
	/// Inverse of BytesToWords: the last word is written first, as big-endian bytes.
	/// </summary>
	public static byte[] WordsToBytes(uint[] words)
	{
		byte[] result = new byte[words.Length * 4];
		for (int i = 0; i < words.Length; i++)
		{
			uint word = words[words.Length - 1 - i];
			result[i * 4] = (byte)(word >> 24);
			result[i * 4 + 1] = (byte)(word >> 16);
			result[i * 4 + 2] = (byte)(word >> 8);
			result[i * 4 + 3] = (byte)word;
		}
		return result;
	}

	static Digest MultiplyMod(Digest x, Digest y, Digest modulus)
	{
		return Digest.c1(Digest.m2(x, y, ModulusContext.a), modulus, MontgomeryParams.a);
	}

	/// <summary>
	/// Returns the two highest bits, e.g. 0xC0000000 gives 3.
	/// </summary>
	static uint TopTwoBits(uint word)
	{
		return word >> 30 & 3u;
	}

	/// <summary>
	/// Works left to right through 2-bit windows: two squarings per window, then a multiply by
	/// value, value^2 or value^3 as the window is 1, 2 or 3. For exponent 6 (binary 01 10): 1
	/// becomes v after the first window, then v^4·v^2 = v^6.
	/// </summary>
	static Digest ModPow(Digest value, Digest exponent, Digest modulus)
	{
		Digest[] powers = new Digest[3];
		powers[0] = value;
		powers[1] = MultiplyMod(powers[0], value, modulus);
		powers[2] = MultiplyMod(powers[1], value, modulus);

		uint[] exponentWords;
		bool negative;
		exponent.b2(out exponentWords, out negative);

		Digest result = new Digest(1);
		for (int wordIndex = exponentWords.Length - 1; wordIndex >= 0; wordIndex--)
		{
			uint word = exponentWords[wordIndex];
			uint bitCount = 32u;
			// Only the most significant word is stripped of leading zero pairs, so the first
			// window processed is nonzero; lower words keep all 32 bits.
			if (wordIndex == exponentWords.Length - 1)
			{
				while (TopTwoBits(word) == 0u)
				{
					word <<= 2;
					bitCount -= 2u;
				}
			}

			for (int bit = 0; bit < bitCount; bit += 2)
			{
				result = MultiplyMod(result, result, modulus);
				result = MultiplyMod(result, result, modulus);
				uint window = TopTwoBits(word);
				if (window != 0u)
					result = MultiplyMod(result, powers[(int)window - 1], modulus);

				word <<= 2;
			}
		}
		return result;
	}

	/// <summary>
	/// All three inputs are parsed as big-endian unsigned numbers.
	/// </summary>
	public static byte[] ModPowBytes(byte[] value, byte[] modulus, byte[] exponent)
	{
		Digest valueNumber = new Digest(BytesToWords(value, 0, int.MaxValue), false);
		Digest modulusNumber = new Digest(BytesToWords(modulus, 0, int.MaxValue), false);
		Digest exponentNumber = new Digest(BytesToWords(exponent, 0, int.MaxValue), false);

		// A value equal to the modulus yields null rather than a result.
		if (valueNumber.Equals(modulusNumber))
			return null;

		uint[] resultWords;
		bool negative;
		ModPow(valueNumber, exponentNumber, modulusNumber).b2(out resultWords, out negative);

		// The output is sized to the input value, not the result: low words are kept and missing
		// high words stay zero.
		uint[] words = new uint[value.Length / 4];
		for (int i = 0; i < words.Length; i++)
		{
			if (i < resultWords.Length)
				words[i] = resultWords[i];
		}
		return WordsToBytes(words);
	}
}

public class MachineKeyDeriver
{
	private readonly byte[] machineHash;
	private readonly byte[] userHash;

	public MachineKeyDeriver(Action<string> log = null)
	{
		byte[] salt = Encoding.ASCII.GetBytes("<MACHINE_ID_SALT>");
		SHA256 sha = SHA256.Create();

		// The hashes are filled only when CurrentPlatform is 0; otherwise both stay null, and
		// ComputeMachineId needs them set.
		if ((int)Platform2.CurrentPlatform == 0)
		{
			string machineGuid = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography").GetValue("MachineGuid") as string;

			// Falls back to the 64-bit registry view, found by reflection, when the default view
			// has no MachineGuid.
			if (machineGuid == null)
			{
				MethodInfo openBaseKey = typeof(RegistryKey).GetMethod("OpenBaseKey", BindingFlags.Static | BindingFlags.Public);
				Type registryView = openBaseKey.GetParameters()[1].ParameterType;

				machineGuid = (openBaseKey.Invoke(null, new object[] { RegistryHive.LocalMachine, Enum.Parse(registryView, "Registry64") }) as RegistryKey)
					.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography").GetValue("MachineGuid") as string;
			}

			// An unparsable GUID leaves the all-zero Guid, so hashing still proceeds.
			Guid machineGuidStruct = new Guid();
			try
			{
				machineGuidStruct = new Guid(machineGuid);
			}
			catch { }

			machineHash = sha.ComputeHash(salt.Concat(machineGuidStruct.ToByteArray()).ToArray());

			SecurityIdentifier securityIdentifier = WindowsIdentity.GetCurrent().User;
			byte[] userSID = new byte[securityIdentifier.BinaryLength];
			securityIdentifier.GetBinaryForm(userSID, 0);

			userHash = sha.ComputeHash(salt.Concat(userSID).ToArray());
		}
	}

	private uint MultiplierA
	{
		get { return 3753953340u; }
	}

	private uint MultiplierB
	{
		get { return 1488435742u; }
	}

	public static ulong ReverseBytes64(ulong value)
	{
		return (value & 0x00000000000000FFUL) << 56 | (value & 0x000000000000FF00UL) << 40 | (value & 0x0000000000FF0000UL) << 24 | (value & 0x00000000FF000000UL) << 8 |
			(value & 0x000000FF00000000UL) >> 8 | (value & 0x0000FF0000000000UL) >> 24 | (value & 0x00FF000000000000UL) >> 40 | (value & 0xFF00000000000000UL) >> 56;
	}

	private ulong AddWithCarry(ulong x, ulong y, ref ulong carry)
	{
		ulong sum = x + y;
		// Counts a carry when either operand has its top bit set and the sum's top bit is clear,
		// e.g. 0x8000000000000000 + 0x8000000000000000.
		if ((long)x < 0L || (long)y < 0L)
		{
			if ((long)sum >= 0L)
				carry = carry + 1ul;
		}
		return sum;
	}

	public byte[] ComputeMachineId()
	{
		ulong currentKey = BitConverter.ToUInt64(machineHash, 0) ^ 3743457596ul;
		currentKey = ReverseBytes64(currentKey);

		ulong keyB = ReverseBytes64(BitConverter.ToUInt64(userHash, 2)) & 0x7FFFFFFFFFFFFFFFUL;
		ulong c = 0;

		// These steps form the 128-bit product c:fb of currentKey and (~MultiplierB << 32 |
		// ~MultiplierA) from four 32×32 partial products, then add keyB to the low half.
		ulong ka = (ulong)(uint)currentKey * (ulong)~MultiplierA;
		ulong fa = AddWithCarry((ulong)(uint)currentKey * (ulong)~MultiplierB, (currentKey >> 32) * ~MultiplierA, ref c);
		c <<= 32;
		c += (currentKey >> 32) * ~MultiplierB;

		ulong fb = AddWithCarry(ka, fa << 32, ref c);
		c += fa >> 32;

		fb = AddWithCarry(fb, keyB, ref c);

		// Spreads fb's low byte into every byte of the mask.
		ulong mask = fb & 0xFF;
		for (int i = 0; i < 8; i++)
			mask |= (mask << 8);

		c ^= mask;
		fb ^= mask;
		// Restores fb's low byte after the mask cleared it, so that byte equals the mask byte used
		// on both halves.
		fb ^= (mask & 0xFF);

		byte[] result = new byte[16];
		// After the byte swap, c fills bytes 0–7 and fb fills bytes 8–15, each most significant
		// byte first on little-endian hosts.
		BitConverter.GetBytes(ReverseBytes64(c)).CopyTo(result, 0);
		BitConverter.GetBytes(ReverseBytes64(fb)).CopyTo(result, 8);
		return result;
	}
}

[EmptyMarker]
internal sealed class EmptyMarkerAttribute : Attribute
{
	public EmptyMarkerAttribute()
	{
	}
}

[EmptyMarker]
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class ModuleVersionAttribute : Attribute
{
	public readonly int Version;

	/// <summary>
	/// The value is kept in the public Version field; only one instance per module is allowed.
	/// </summary>
	public ModuleVersionAttribute(int version)
	{
		Version = version;
	}
}
