namespace BSPEngine
{
    /// <summary>
    /// One read or write of WordCount words of WordSize bytes at Address, from or into Buffer at
    /// BufferOffset. The evaluator reports how many words it moved through Complete.
    /// </summary>
    public class AlignedIORequest
    {
        public ulong Address;
        public uint WordSize;
        public uint WordCount;
        public byte[] Buffer;
        public int BufferOffset;
        public LiveMemoryIODirection Direction;
        /// <summary>
        /// Whatever the issuer wants to find the request's purpose by.
        /// </summary>
        public object Tag;

        public uint WordsDone;
        public string ErrorDetails;

        public int ByteCount => (int)(WordCount * WordSize);
        public int BytesDone => (int)(WordsDone * WordSize);

        public void Complete(uint wordsDone, string errorDetails)
        {
            WordsDone = wordsDone;
            ErrorDetails = errorDetails;
        }
    }
}
