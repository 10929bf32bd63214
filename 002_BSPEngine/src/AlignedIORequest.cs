namespace BSPEngine
{
    /// <summary>
    /// One read or write of WordCount words of WordSize bytes at Address, from or into Buffer at
    /// BufferOffset. The evaluator reports how many words it moved through Complete.
    /// </summary>
    public class AlignedIORequest
    {
        public ulong Address;
        public int WordSize;
        public uint WordCount;
        public byte[] Buffer;
        public int BufferOffset;
        public LiveMemoryIODirection Direction;

        public uint WordsDone;
        public string ErrorMessage;

        public int ByteCount => (int)(WordCount * WordSize);
        public int BytesDone => (int)(WordsDone * WordSize);

        public void Complete(int wordsDone, string errorMessage)
        {
            WordsDone = (uint)wordsDone;
            ErrorMessage = errorMessage;
        }
    }
}
