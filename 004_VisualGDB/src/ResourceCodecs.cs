/// <summary>
/// Wraps a string table in both directions: HashProvider interns strings and serializes the table
/// to bytes, while the nested StringTable reads strings back by index through a ResourceDecoder.
/// </summary>
public static class ResourceCodecs
{
	public class HashProvider : IHashProvider
	{
		/// <summary>
		/// Refers to the top-level StringTable type, not the nested class of the same name.
		/// </summary>
		private global::StringTable m_Table = new global::StringTable();

		public int ComputeHash(string value)
		{
			return m_Table.Intern(value);
		}

		public byte[] GetBytes()
		{
			return m_Table.ToByteArray();
		}
	}

	public class StringTable : IStringTable
	{
		private ResourceDecoder m_Decoder;

		public StringTable(ref ByteStream stream, int length)
		{
			m_Decoder = new ResourceDecoder(stream.u(length));
		}

		public StringTable(byte[] data)
		{
			m_Decoder = new ResourceDecoder(data);
		}

		public string GetString(int index)
		{
			return m_Decoder.GetString(index);
		}
	}
}
