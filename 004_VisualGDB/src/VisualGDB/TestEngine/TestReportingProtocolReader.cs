/*
 * Encodes and decodes the binary packets through which a test program reports test starts, ends,
 * messages and failures. Each packet class writes its own fields after the type byte, and
 * Synthesize adds the length header. ReadPacket works the other way: it reads the header, then the
 * payload, and hands the bytes after the type byte to that type's static Read method. Failure
 * packets carry a list of TestObject records, each tagged with its own kind byte. All reads on one
 * reader instance share one scratch buffer, so calls on the same instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace VisualGDB.TestEngine
{
    /// <summary>
    /// Reads the test report stream. A packet is a length byte and that many bytes; a first byte
    /// of 0xFF means a 4-byte little-endian length follows instead. The first payload byte is the
    /// packet type, the rest its fields (little-endian integers, UTF-8 strings).
    /// </summary>
    public class TestReportingProtocolReader
    {
        /// <summary>
        /// Read returns how many bytes it stored, and ReadExactly treats zero or a negative count
        /// as the end of the stream.
        /// </summary>
        public interface IBasicStream : IDisposable
        {
            int Read(byte[] buffer, int offset, int count);
        }

        /// <summary>
        /// Ordered from best to worst, so callers keep the greater value. The two names of each
        /// value are used by the command-line runner and the test adapter.
        /// </summary>
        public enum TestOutcome
        {
            Passed,
            Skipped,
            Failed,
            /// <summary>
            /// The aliases share the numeric values of the first three members, so Succeeded equals
            /// Passed and SuccededWithWarnings equals Skipped.
            /// </summary>
            [XmlIgnore]
            Succeeded = Passed,
            [XmlIgnore]
            SuccededWithWarnings = Skipped,
        }

        /// <summary>
        /// Sent as a single byte in a TestMessage packet; the tms-prefixed names are aliases with
        /// the same values.
        /// </summary>
        public enum TestMessageSeverity : byte
        {
            Normal,
            Warning,
            Error,
            tmsInfo = Normal,
            tmsSuccess = Normal,
            tmsWarning = Warning,
            tmsError = Error,
        }

        /// <summary>
        /// The first payload byte of each packet; ReadPacket throws on any byte not listed here.
        /// </summary>
        public enum PacketType : byte
        {
            TestStarting = 1,
            TestEnded = 2,
            TestMessage = 3,
            TestFailed = 4,
            Timestamp = 6,
        }

        public abstract class TestPacket
        {
            public abstract PacketType Type { get; }

            protected abstract void WriteFields(BinaryWriter writer);

            /// <summary>
            /// Builds the packet as it travels on the stream, length header included.
            /// </summary>
            public byte[] Synthesize()
            {
                // The payload is built first so that its length is known before the header is
                // written.
                MemoryStream payload = new MemoryStream();
                // Disposing the writer flushes it into payload; MemoryStream.ToArray still works
                // after the stream is closed.
                using (BinaryWriter writer = new BinaryWriter(payload, Encoding.UTF8))
                {
                    writer.Write((byte)Type);
                    WriteFields(writer);
                }

                byte[] body = payload.ToArray();
                MemoryStream result = new MemoryStream();
                // 255 is the escape value, so only bodies of 0–254 bytes get a one-byte header. A
                // 10-byte body gets header 0A; a 300-byte body gets FF 2C 01 00 00 (300 = 0x12C,
                // in little-endian byte order on the usual platforms).
                if (body.Length < 0xFF)
                    result.WriteByte((byte)body.Length);
                else
                {
                    result.WriteByte(0xFF);
                    result.Write(BitConverter.GetBytes(body.Length), 0, 4);
                }
                result.Write(body, 0, body.Length);
                return result.ToArray();
            }

            /// <summary>
            /// Writes a 4-byte byte count rather than BinaryWriter's own variable-length prefix,
            /// and writes null as an empty string. So "é" becomes 02 00 00 00 C3 A9, and a null is
            /// read back as "".
            /// </summary>
            internal static void WriteString(BinaryWriter writer, string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }

            internal static string ReadString(BinaryReader reader)
            {
                // BinaryReader.ReadBytes returns fewer bytes at the end of the payload, so a short
                // packet yields a truncated string instead of an exception.
                int length = reader.ReadInt32();
                return Encoding.UTF8.GetString(reader.ReadBytes(length));
            }
        }

        public class TestStartingPacket : TestPacket
        {
            public uint TestID;
            public ulong? ReferenceAddress;
            public string TestName;

            public override PacketType Type => PacketType.TestStarting;

            protected override void WriteFields(BinaryWriter writer)
            {
                writer.Write(TestID);
                // The address is always written as 8 bytes (0 when absent), so the field layout
                // stays fixed; Read consumes those 8 bytes whatever the flag says.
                writer.Write(ReferenceAddress.HasValue);
                writer.Write(ReferenceAddress.GetValueOrDefault());
                WriteString(writer, TestName);
            }

            internal static TestStartingPacket Read(BinaryReader reader)
            {
                TestStartingPacket packet = new TestStartingPacket { TestID = reader.ReadUInt32() };
                bool hasAddress = reader.ReadBoolean();
                ulong address = reader.ReadUInt64();
                if (hasAddress)
                    packet.ReferenceAddress = address;
                packet.TestName = ReadString(reader);
                return packet;
            }

            /// <summary>
            /// A missing address prints as 0, the same as address 0.
            /// </summary>
            public override string ToString() => string.Format("{0} (ID={1:x}, RefAddr={2:x})", TestName, TestID, ReferenceAddress.GetValueOrDefault());
        }

        public class TestEndedPacket : TestPacket
        {
            public override PacketType Type => PacketType.TestEnded;

            /// <summary>
            /// No fields, so the whole packet on the wire is 01 02: length 1, then the type.
            /// </summary>
            protected override void WriteFields(BinaryWriter writer)
            {
            }
        }

        public class TestMessagePacket : TestPacket
        {
            public TestMessageSeverity Severity;
            public string Message;

            public TestMessagePacket(TestMessageSeverity severity, string message)
            {
                Severity = severity;
                Message = message;
            }

            public override PacketType Type => PacketType.TestMessage;

            protected override void WriteFields(BinaryWriter writer)
            {
                writer.Write((byte)Severity);
                WriteString(writer, Message);
            }

            internal static TestMessagePacket Read(BinaryReader reader)
            {
                // The byte is cast without checking, so unknown severities pass through as unnamed
                // enum values.
                TestMessageSeverity severity = (TestMessageSeverity)reader.ReadByte();
                return new TestMessagePacket(severity, ReadString(reader));
            }
        }

        public class TestTimestampPacket : TestPacket
        {
            public uint Timestamp;

            public override PacketType Type => PacketType.Timestamp;

            protected override void WriteFields(BinaryWriter writer)
            {
                writer.Write(Timestamp);
            }
        }

        public class TestFailedPacket : TestPacket
        {
            public TestObject[] Objects;

            public TestFailedPacket(TestObject[] objects)
            {
                Objects = objects;
            }

            public override PacketType Type => PacketType.TestFailed;

            protected override void WriteFields(BinaryWriter writer)
            {
                // The count comes first so that Read can size its array before reading the
                // objects.
                writer.Write(Objects.Length);
                foreach (TestObject obj in Objects)
                    TestObject.Write(writer, obj);
            }

            internal static TestFailedPacket Read(BinaryReader reader)
            {
                int count = reader.ReadInt32();
                TestObject[] objects = new TestObject[count];
                for (int i = 0; i < count; i++)
                    objects[i] = TestObject.Read(reader);
                return new TestFailedPacket(objects);
            }

            [XmlInclude(typeof(ErrorSummary))]
            [XmlInclude(typeof(ErrorDetails))]
            [XmlInclude(typeof(CodeLocation))]
            [XmlInclude(typeof(CallStack))]
            public abstract class TestObject
            {
                /// <summary>
                /// Tags start at 1 and are written before each object's fields.
                /// </summary>
                enum ObjectType : byte
                {
                    ErrorSummary = 1,
                    ErrorDetails,
                    CodeLocation,
                    CallStack,
                }

                internal static void Write(BinaryWriter writer, TestObject obj)
                {
                    switch (obj)
                    {
                        case ErrorSummary summary:
                            writer.Write((byte)ObjectType.ErrorSummary);
                            WriteString(writer, summary.Summary);
                            break;
                        case ErrorDetails details:
                            writer.Write((byte)ObjectType.ErrorDetails);
                            WriteString(writer, details.Details);
                            break;
                        case CodeLocation location:
                            writer.Write((byte)ObjectType.CodeLocation);
                            WriteString(writer, location.Function);
                            WriteString(writer, location.File);
                            writer.Write(location.Line);
                            break;
                        case CallStack stack:
                            writer.Write((byte)ObjectType.CallStack);
                            // Each frame goes through Write, so it carries its own CodeLocation
                            // tag, which Read checks.
                            writer.Write(stack.Frames.Length);
                            foreach (CodeLocation frame in stack.Frames)
                                Write(writer, frame);
                            break;
                        default:
                            // Only the four nested kinds have a wire form.
                            throw new NotSupportedException("Unsupported test object: " + obj.GetType());
                    }
                }

                internal static TestObject Read(BinaryReader reader)
                {
                    ObjectType type = (ObjectType)reader.ReadByte();
                    switch (type)
                    {
                        case ObjectType.ErrorSummary:
                            return new ErrorSummary(ReadString(reader));
                        case ObjectType.ErrorDetails:
                            return new ErrorDetails { Details = ReadString(reader) };
                        case ObjectType.CodeLocation:
                            // Object initializers run in textual order, so Function, File and Line
                            // are read in the same order that Write wrote them.
                            return new CodeLocation { Function = ReadString(reader), File = ReadString(reader), Line = reader.ReadInt32() };
                        case ObjectType.CallStack:
                            CodeLocation[] frames = new CodeLocation[reader.ReadInt32()];
                            for (int i = 0; i < frames.Length; i++)
                                frames[i] = Read(reader) as CodeLocation ?? throw new InvalidDataException("Call stack frame is not a code location");
                            return new CallStack(frames);
                        default:
                            throw new InvalidDataException("Unknown test object type: " + type);
                    }
                }

                public class ErrorSummary : TestObject
                {
                    public string Summary;

                    /// <summary>
                    /// The parameterless constructor lets XmlSerializer create the object, as the
                    /// XmlInclude on TestObject requires.
                    /// </summary>
                    public ErrorSummary()
                    {
                    }

                    public ErrorSummary(string summary)
                    {
                        Summary = summary;
                    }

                    public override string ToString() => Summary;
                }

                public class ErrorDetails : TestObject
                {
                    public string Details;

                    public override string ToString() => Details;
                }

                public class CodeLocation : TestObject
                {
                    public string Function;
                    public string File;
                    public int Line;

                    public override string ToString() => string.Format("at {0} in {1}:line {2}", Function, File, Line);
                }

                public class CallStack : TestObject
                {
                    public CodeLocation[] Frames;

                    public CallStack()
                    {
                    }

                    public CallStack(CodeLocation[] frames)
                    {
                        Frames = frames;
                    }

                    /// <summary>
                    /// A null Frames array prints as an empty string.
                    /// </summary>
                    public override string ToString() => string.Join(Environment.NewLine, (Frames ?? new CodeLocation[0]).Select(f => f.ToString()));
                }
            }
        }

        /// <summary>
        /// A scratch buffer reused by every ReadExactly call on this instance; it caps each single
        /// stream read at 64 KiB.
        /// </summary>
        byte[] _Buffer = new byte[65536];

        /// <summary>
        /// Reads exactly count bytes. The stream is always read into the start of the buffer, as
        /// some streams accept no other offset. Returns null if the stream ends first.
        /// </summary>
        byte[] ReadExactly(IBasicStream stream, int count)
        {
            byte[] result = new byte[count];
            int done = 0;
            while (done < count)
            {
                // For a count of 100000 the stream is asked for at most 65536 bytes, then for at
                // most the remaining 34464, looping again if it returns fewer.
                int chunk = Math.Min(count - done, _Buffer.Length);
                int read = stream.Read(_Buffer, 0, chunk);
                // Bytes already read for this request are dropped, and the caller sees the stream
                // as ended.
                if (read <= 0)
                    return null;
                Array.Copy(_Buffer, 0, result, done, read);
                done += read;
            }
            return result;
        }

        /// <summary>
        /// Returns the next report packet, or null once the stream has ended. Timestamp packets
        /// only pace the sender and are skipped here.
        /// </summary>
        public TestPacket ReadPacket(IBasicStream stream)
        {
            while (true)
            {
                // An end of stream between packets is the normal way for the report to finish.
                byte[] header = ReadExactly(stream, 1);
                if (header == null)
                    return null;

                int length = header[0];
                // The escape header byte: the real length follows as a 4-byte integer, so bodies
                // of 255 bytes or more can be sent.
                if (length == 0xFF)
                {
                    byte[] longLength = ReadExactly(stream, 4);
                    if (longLength == null)
                        return null;
                    length = BitConverter.ToInt32(longLength, 0);
                }

                // An empty packet has no type byte, so it is skipped instead of being decoded.
                if (length == 0)
                    continue;

                byte[] payload = ReadExactly(stream, length);
                if (payload == null)
                    return null;

                // The reader starts after the type byte, so each Read method sees only its fields;
                // any bytes left over at the end of the payload are ignored.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(payload, 1, payload.Length - 1), Encoding.UTF8))
                {
                    switch ((PacketType)payload[0])
                    {
                        case PacketType.TestStarting:
                            return TestStartingPacket.Read(reader);
                        case PacketType.TestEnded:
                            return new TestEndedPacket();
                        case PacketType.TestMessage:
                            return TestMessagePacket.Read(reader);
                        case PacketType.TestFailed:
                            return TestFailedPacket.Read(reader);
                        case PacketType.Timestamp:
                            // Continues the outer loop after the reader is disposed, so the caller
                            // gets the next real packet instead of the timestamp.
                            continue;
                        default:
                            // The whole payload has already been consumed, so the stream sits at
                            // the start of the next packet when this throws.
                            throw new InvalidDataException("Unknown test report packet type: " + payload[0]);
                    }
                }
            }
        }
    }
}
