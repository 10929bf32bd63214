/*
 * Round-trips an object holding a byte, an int and a string through RawBlockWriter.Serialize and
 * RawBlockReader.Deserialize, and checks that each field comes back unchanged.
 */
using Xunit;

public class RawBlockReaderTests
{
	public class Reply
	{
		public byte Kind;
		public int Count;
		public string Name;
	}

	[Fact]
	public void AnObjectWithAByteFieldReadsBackAsItWasWritten()
	{
		var data = RawBlockWriter.Serialize(new Reply { Kind = 7, Count = 1000, Name = "main" });

		var read = RawBlockReader.Deserialize<Reply>(data);

		Assert.Equal(7, read.Kind);
		Assert.Equal(1000, read.Count);
		Assert.Equal("main", read.Name);
	}
}
