/*
 * Encodes and decodes single Thumb and Thumb-2 instructions, one struct per encoding, each keeping
 * the instruction bits in a raw word plus a hasValue flag. TryDecode tests the fixed opcode bits
 * in two or four bytes and, on a match, assembles the word and stores it through the checked word
 * property (Value, or Address or Size where named so). Field properties read and rewrite operand
 * bits of raw directly and never set hasValue. Emit reads the checked property, which forces
 * opcode bits while hasValue is false, and writes the bytes back in the order TryDecode reads
 * them. ToInstruction wraps a copy with a cached delegate that forwards to Emit.
 */
using System;
using System.Text;

/// <summary>
/// Each nested struct holds one Thumb or Thumb-2 instruction as a raw 32-bit word. Each one offers
/// the same members: a checked Value setter, TryDecode, field properties, Emit, ToString and
/// ToInstruction.
/// </summary>
static class ThumbEncodings
{


/// <summary>
/// Wide ADR. The 32-bit word keeps the first halfword in bits 31..16 and the second halfword in
/// bits 15..0, the same layout the other wide encodings here use.
/// </summary>
public struct WideAdr
{
    /// <summary>
    /// Stays false on a default struct. Until Address is assigned, the getter lays the fixed opcode
    /// bits over whatever fields the raw word holds.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction bits with the first halfword in 31..16; Register and Immediate edit them in
    /// place without setting hasValue.
    /// </summary>
    uint raw;
    /// <summary>
    /// Byte length of this encoding, the count Emit writes and the length ToInstruction passes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// The checked word property for this struct, read by Emit; the field properties below bypass
    /// it and work on raw directly.
    /// </summary>
    public uint Address
    {
        get
        {
            // Filled from raw in one of two ways depending on hasValue, then bit 23 is adjusted
            // before returning.
            uint encoded;
            if(!this.hasValue)
            {
                // If the word was never assigned, the getter keeps only the operand bits and
                // forces the opcode bits. A default struct therefore still emits a word with the
                // expected opcode.
                encoded = this.raw & 77627391u | 4061069312u;
            }
            else
            {
                // After a successful assignment raw is taken as stored, so later Register or
                // Immediate edits appear here unchanged.
                encoded = this.raw;
            }
            // Bit 23 is made to follow bit 21, so the two always leave here equal. TryDecode only
            // accepts bytes where these two bits already match.
            if((encoded & 2097152u) != 0u)
            {
                // Example: a word with bit 21 set and bit 23 clear leaves this getter with
                // 0x00800000 added.
                encoded |= 8388608u;
            }
            else
            {
                // With bit 21 clear, the mask 0xFF7FFFFF clears bit 23 and nothing else.
                encoded &= 4286578687u;
            }
            // Only this returned copy is adjusted; raw itself keeps whatever bit 23 it was given.
            return encoded;
        }
        set
        {
            // The opcode bits must match exactly or assignment throws. The exception message
            // carries the rejected word in hex.
            if((value & 4217339904u) != 4061069312u)
            {
                // Nothing has been stored when this throws, so raw and hasValue keep their
                // previous state.
                throw new System.Exception(System.String.Format("Invalid value for t2ADR: 0x{0:X8}", value));
            }
            // The check mask 0xFB5F8000 leaves bits 26, 23, 21 and 14..0 free, the same bits the
            // unassigned getter keeps from raw (0x04A07FFF).
            this.raw = value;
            // From now on the getter returns raw as stored instead of laying the opcode bits over
            // it.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs four readable bytes from offset, or the array access throws. Bytes are two
    /// little-endian halfwords, first halfword first.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideAdr instruction)
    {
        // Byte 0 holds bits 23..16 and byte 1 holds bits 31..24, because the first halfword is
        // stored low byte first. The last test requires bit 21 to equal bit 23.
        if((data[offset] & 95) == 15 && (data[offset + 1] & 251) == 242 && (data[offset + 3] & 128) == 0 && (data[offset] >> 5 & 1) == (data[offset] >> 7 & 1))
        {
            // The word goes through the Address setter, so it is checked against the opcode mask a
            // second time. If that check fails the setter throws instead of returning false.
            instruction = new ThumbEncodings.WideAdr
            {
                Address = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // A match always leaves hasValue set, because the word was stored through the Address
            // setter.
            return true;
        }
        // On a mismatch the out value is a default struct, not a partly decoded one.
        instruction = default(ThumbEncodings.WideAdr);
        // The input bytes are only read, never changed, whichever way the test goes.
        return false;
    }
    /// <summary>
    /// Rebuilds the 12-bit immediate from three scattered pieces. Bits 7..0 come from raw 7..0,
    /// bits 10..8 from raw 14..12, and bit 11 from raw bit 26. Bit 12 comes from raw bit 21.
    /// </summary>
    public uint Immediate
    {
        get
        {
            // Example: imm8 0x34, raw bits 14..12 equal to 2, and raw bit 26 set. Together they
            // give 0x34 | 0x200 | 0x800 = 0xA34 (2612).
            return this.raw & 255u | (this.raw & 28672u) >> 4 | (this.raw & 67108864u) >> 15 | (this.raw & 2097152u) >> 9;
        }
        // Raw bit 21 is both Immediate bit 12 and the source that the Address getter copies into
        // bit 23, so this setter also decides the emitted bit 23.
        set
        {
            // The setter clears only the immediate bits and then writes each piece back. Input
            // bits above bit 12 are dropped without an error.
            this.raw = (this.raw & 4225732352u | (value & 255u | (value & 1792u) << 4 | (value & 2048u) << 15 | (value & 4096u) << 9));
        }
    }
    /// <summary>
    /// Destination register in bits 11..8. Only the low four bits of the value are kept.
    /// </summary>
    public uint Register
    {
        // Example: raw 0x00000300 gives register 3.
        get
        {
            return (this.raw & 3840u) >> 8;
        }
        // Keep mask 0xFFFFF0FF clears bits 11..8 only; a value of 17 stores 1.
        set
        {
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    /// <summary>
    /// Writes exactly four bytes and returns 4. The caller must provide room at offset through
    /// offset+3.
    /// </summary>
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Address applies the opcode forcing and the bit 23 rule, so the bytes written can
        // differ from raw.
        uint encoded = this.Address;
        // The byte order mirrors TryDecode: high halfword first, each halfword low byte first.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        // Bytes 2 and 3 carry the second halfword, again low byte first.
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Callers can add this count to their offset to reach the next instruction.
        return 4;
    }
    public override string ToString()
    {
        // Shows the raw field values. The immediate is not converted to an address.
        return System.String.Format("adr.w r{0}, {1}", this.Register, this.Immediate);
    }
    /// <summary>
    /// Wraps a copy of this struct with its size and a shared encoder delegate. The delegate is
    /// built once and then reused from the static field.
    /// </summary>
    public IEncodable ToInstruction()
    {
        // Concurrent first calls may each build a delegate before one wins the field. Every such
        // delegate only forwards to Emit.
        return new EncodedInstruction<ThumbEncodings.WideAdr>(4, this, ThumbEncodings.WideAdr.WideAdrCache.Encoder ?? (ThumbEncodings.WideAdr.WideAdrCache.Encoder = new System.Func<ThumbEncodings.WideAdr, byte[], int, int>(ThumbEncodings.WideAdr.WideAdrCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the single forwarding instance and its cached delegate.
    /// </summary>
    [System.Serializable]
    sealed class WideAdrCache
    {
        /// <summary>
        /// Created once by the static constructor; every cached delegate binds to this object.
        /// </summary>
        public static readonly ThumbEncodings.WideAdr.WideAdrCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call stores a delegate here; later calls reuse it.
        /// </summary>
        public static System.Func<ThumbEncodings.WideAdr, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before either static field is first used, so Instance is set whenever ToInstruction
        /// reads it.
        /// </summary>
        static WideAdrCache()
        {
            ThumbEncodings.WideAdr.WideAdrCache.Instance = new ThumbEncodings.WideAdr.WideAdrCache();
        }
        /// <summary>
        /// The holder has no instance fields; ToInstruction only binds to the single Instance.
        /// </summary>
        public WideAdrCache()
        {
        }
        /// <summary>
        /// Forwards to the struct's own Emit with the copy that was passed in.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideAdr instruction, byte[] buffer, int offset)
        {
            // The struct arrives by value, so the copy held by the wrapper is the one written.
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide unconditional branch (t2B). It uses the 32-bit layout with the first halfword in the high
/// bits.
/// </summary>
public struct WideBranch
{
    /// <summary>
    /// Only the Value setter sets this, and TryDecode goes through that setter, so decoded structs
    /// have it and field-only builds do not.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word with the first halfword in bits 31..16, as in the other wide encodings.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes, the count Emit writes and ToInstruction passes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property read by Emit; Offset works on raw directly and never touches hasValue.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // A default struct is given the fixed opcode bits, with bit 12 set and bit 14
                // clear. That is what separates it from BL and BLX.
                encoded = this.raw & 134164479u | 4026568704u;
            }
            else
            {
                // An assigned word is returned as stored, including any Offset edits made after
                // assignment.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Checks bits 31..27, 15..14 and 12 against the branch opcode. Any other pattern
            // throws.
            if((value & 4160802816u) != 4026568704u)
            {
                // Example: 0xF0008000 has bit 12 clear and is rejected here; it is the pattern
                // WideConditionalBranch accepts.
                throw new System.Exception(System.String.Format("Invalid value for t2B: 0x{0:X8}", value));
            }
            // The check mask 0xF800D000 leaves bits 26..16, 13 and 11..0 free, exactly the bits
            // the unassigned getter keeps (0x07FF2FFF).
            this.raw = value;
            // From here on the getter returns raw without forcing any bits.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; a shorter buffer makes the array access throw.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideBranch instruction)
    {
        // Byte 3 holds bits 15..8. Mask 208 tests bits 15, 14 and 12, and the value 144 means
        // 1,0,1.
        if((data[offset + 1] & 248) == 240 && (data[offset + 3] & 208) == 144)
        {
            // Byte 1 becomes bits 31..24, byte 0 bits 23..16, byte 3 bits 15..8 and byte 2 bits
            // 7..0.
            instruction = new ThumbEncodings.WideBranch
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // The byte tests cover the same bits as the setter's mask, so a word that reaches the
            // setter here is accepted.
            return true;
        }
        // A failed decode yields a default struct, whose Value would be 0xF0009000 with all offset
        // bits zero.
        instruction = default(ThumbEncodings.WideBranch);
        return false;
    }
    /// <summary>
    /// The offset is the 24-bit field assembled from the split bits. It is neither sign-extended
    /// nor scaled to bytes.
    /// </summary>
    public uint Offset
    {
        // Example: raw bit 17 (0x00020000) shifts right by 5 into offset bit 12, giving 0x1000.
        get
        {
            // Bits 10..0 come from imm11 and bits 20..11 from raw 25..16. Bit 21 comes from raw
            // bit 11 and bit 22 from raw bit 13. Bit 23 comes from raw bit 26, the sign.
            return this.raw & 2047u | (this.raw & 67043328u) >> 5 | (this.raw & 2048u) << 10 | (this.raw & 8192u) << 9 | (this.raw & 67108864u) >> 3;
        }
        // Only the bits outside the check mask 0xF800D000 are rewritten, so the opcode stays
        // intact and hasValue is unchanged.
        set
        {
            // The inverse of the getter. Bits of the value above bit 23 are dropped.
            this.raw = (this.raw & 4160802816u | (value & 2047u | (value & 2095104u) << 5 | (value & 2097152u) >> 10 | (value & 4194304u) >> 9 | (value & 8388608u) << 3));
        }
    }
    /// <summary>
    /// Always writes four bytes and returns 4.
    /// </summary>
    public int Emit(byte[] buffer, int offset)
    {
        // Goes through Value, so an unassigned struct still emits bits 31..28, 15 and 12 set.
        uint encoded = this.Value;
        // Byte order bits 23..16, 31..24, 7..0, 15..8, the reverse of TryDecode's assembly.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4, the same as Size.
        return 4;
    }
    public override string ToString()
    {
        // Shows the raw field value, not a target address.
        return System.String.Format("b.w {0}", this.Offset);
    }
    /// <summary>
    /// Passes a copy of this struct, the fixed length 4 and the cached forwarding delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        // The delegate is built on the first call and stored in the holder's Encoder field.
        return new EncodedInstruction<ThumbEncodings.WideBranch>(4, this, ThumbEncodings.WideBranch.WideBranchCache.Encoder ?? (ThumbEncodings.WideBranch.WideBranchCache.Encoder = new System.Func<ThumbEncodings.WideBranch, byte[], int, int>(ThumbEncodings.WideBranch.WideBranchCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for one shared instance and its delegate, so repeated ToInstruction calls reuse a
    /// single delegate.
    /// </summary>
    [System.Serializable]
    sealed class WideBranchCache
    {
        /// <summary>
        /// Set once by the static constructor and read by ToInstruction.
        /// </summary>
        public static readonly ThumbEncodings.WideBranch.WideBranchCache Instance;
        /// <summary>
        /// Stays null until the first ToInstruction call fills it.
        /// </summary>
        public static System.Func<ThumbEncodings.WideBranch, byte[], int, int> Encoder;
        /// <summary>
        /// Creates Instance before any static member of the holder is used.
        /// </summary>
        static WideBranchCache()
        {
            ThumbEncodings.WideBranch.WideBranchCache.Instance = new ThumbEncodings.WideBranch.WideBranchCache();
        }
        public WideBranchCache()
        {
        }
        /// <summary>
        /// Takes the struct by value and writes it with its own Emit, returning the byte count.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideBranch instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide conditional branch (t2Bcc). It shares the major opcode with t2B but has bit 12 clear.
/// </summary>
public struct WideConditionalBranch
{
    /// <summary>
    /// Tells the Value getter whether to force opcode bits or return raw as stored.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Word with the first halfword in bits 31..16; Offset and Condition edit it in place.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes, matching Emit's count and the length ToInstruction passes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property; Emit reads it, field properties do not.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // A default struct gets the opcode bits with bit 12 clear.
                encoded = this.raw & 134164479u | 4026564608u;
            }
            else
            {
                // Returned unchanged once the setter accepted a word.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Uses the same mask as t2B, and the expected value differs only in bit 12.
            if((value & 4160802816u) != 4026564608u)
            {
                // Example: a word with bit 12 set, such as 0xF0009000, ends here.
                throw new System.Exception(System.String.Format("Invalid value for t2Bcc: 0x{0:X8}", value));
            }
            // The free bits are the same as WideBranch's: 26..16, 13 and 11..0, with the condition
            // in 25..22 among them.
            this.raw = value;
            // The getter stops forcing opcode bits from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs four readable bytes from offset; a shorter buffer makes the array access throw.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideConditionalBranch instruction)
    {
        // The value 128 means bit 15 set and bits 14 and 12 clear.
        if((data[offset + 1] & 248) == 240 && (data[offset + 3] & 208) == 128)
        {
            // Bytes are assembled as in the other wide encodings, and the tests match the setter's
            // mask, so the setter accepts the word.
            instruction = new ThumbEncodings.WideConditionalBranch
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            return true;
        }
        // On a mismatch the out value is a default struct whose Value is 0xF0008000 with no
        // operands.
        instruction = default(ThumbEncodings.WideConditionalBranch);
        return false;
    }
    /// <summary>
    /// A 20-bit field, unscaled and not sign-extended.
    /// </summary>
    public uint Offset
    {
        // Example: only raw bit 26 set gives offset 0x80000, bit 19 of the field.
        get
        {
            // Bits 10..0 come from imm11 and bits 16..11 from raw 21..16. Bit 17 comes from raw
            // bit 13 and bit 18 from raw bit 11. Bit 19 comes from raw bit 26.
            return this.raw & 2047u | (this.raw & 4128768u) >> 5 | (this.raw & 8192u) << 4 | (this.raw & 2048u) << 7 | (this.raw & 67108864u) >> 7;
        }
        // Example: a value of 0x800 (bit 11) lands in raw bit 16 after the left shift by 5.
        set
        {
            // Clears the offset bits and leaves the condition bits 25..22 as they were. Bits above
            // bit 19 of the value are dropped.
            this.raw = (this.raw & 4223717376u | (value & 2047u | (value & 129024u) << 5 | (value & 131072u) >> 4 | (value & 262144u) >> 7 | (value & 524288u) << 7));
        }
    }
    /// <summary>
    /// Condition code in bits 25..22, four bits.
    /// </summary>
    public uint Condition
    {
        // Example: raw 0x01000000 gives condition 4.
        get
        {
            return (this.raw & 62914560u) >> 22;
        }
        // Keep mask 0xFC3FFFFF changes raw bits 25..22 only; value bits above 3 are dropped.
        set
        {
            this.raw = (this.raw & 4232052735u | (value & 15u) << 22);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value makes an unassigned struct emit the forced opcode with bit 12 clear.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings: bits 23..16, 31..24, 7..0, 15..8.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // The text shows only the offset, not the condition.
        return System.String.Format("b.w {0}", this.Offset);
    }
    /// <summary>
    /// A copy of the struct, the length 4 and the shared delegate go into EncodedInstruction.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideConditionalBranch>(4, this, ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache.Encoder ?? (ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache.Encoder = new System.Func<ThumbEncodings.WideConditionalBranch, byte[], int, int>(ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the single forwarding instance and the delegate that ToInstruction caches.
    /// </summary>
    [System.Serializable]
    sealed class WideConditionalBranchCache
    {
        /// <summary>
        /// Set by the static constructor before first use.
        /// </summary>
        public static readonly ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call and reused afterwards.
        /// </summary>
        public static System.Func<ThumbEncodings.WideConditionalBranch, byte[], int, int> Encoder;
        /// <summary>
        /// Creates the one instance the cached delegate binds to.
        /// </summary>
        static WideConditionalBranchCache()
        {
            ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache.Instance = new ThumbEncodings.WideConditionalBranch.WideConditionalBranchCache();
        }
        public WideConditionalBranchCache()
        {
        }
        /// <summary>
        /// Writes the passed copy through its Emit and returns the count.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideConditionalBranch instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide hint (t2HINT). Every bit except the low eight is fixed.
/// </summary>
public struct WideHint
{
    /// <summary>
    /// Set only when a word goes through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word; only bits 7..0 can vary between accepted values.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes, as Emit writes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Only the option byte of raw survives when the word was never assigned.
                encoded = this.raw & 255u | 4088365056u;
            }
            else
            {
                // Assigned words come back exactly as set, including Option edits.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // The top 24 bits must match exactly.
            if((value & 4294967040u) != 4088365056u)
            {
                // Example: 0xF3AF8001 passes, while any change above the low byte lands here.
                throw new System.Exception(System.String.Format("Invalid value for t2HINT: 0x{0:X8}", value));
            }
            // The mask 0xFFFFFF00 leaves only the option byte free, so every stored word is
            // 0xF3AF8000 plus that byte.
            this.raw = value;
            // After this the getter returns raw untouched.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; bytes 0, 1 and 3 must equal 0xAF, 0xF3 and 0x80.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideHint instruction)
    {
        // Byte 2 is not tested because it holds the option byte.
        if((data[offset] & 255) == 175 && (data[offset + 1] & 255) == 243 && (data[offset + 3] & 255) == 128)
        {
            // The assembled word is 0xF3AF8000 plus byte 2, so the setter check always passes
            // here.
            instruction = new ThumbEncodings.WideHint
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            return true;
        }
        // A failed decode yields a default struct, which would emit option 0.
        instruction = default(ThumbEncodings.WideHint);
        return false;
    }
    /// <summary>
    /// Option byte in bits 7..0.
    /// </summary>
    public uint Option
    {
        // Example: raw 0xF3AF8004 gives option 4.
        get
        {
            return this.raw & 255u;
        }
        // Only bits 7..0 are replaced; option 300 stores 44, since 300 & 0xFF is 44.
        set
        {
            this.raw = (this.raw & 4294967040u | (value & 255u));
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value supplies the fixed upper 24 bits when nothing was assigned.
        uint encoded = this.Value;
        // Byte order matches TryDecode: bits 23..16, 31..24, 7..0, 15..8.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the option number as a plain value.
        return System.String.Format("hint.w {0}", this.Option);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideHint>(4, this, ThumbEncodings.WideHint.WideHintCache.Encoder ?? (ThumbEncodings.WideHint.WideHintCache.Encoder = new System.Func<ThumbEncodings.WideHint, byte[], int, int>(ThumbEncodings.WideHint.WideHintCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance and its cached delegate.
    /// </summary>
    [System.Serializable]
    sealed class WideHintCache
    {
        /// <summary>
        /// Created once in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideHint.WideHintCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideHint, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before any static member is used.
        /// </summary>
        static WideHintCache()
        {
            ThumbEncodings.WideHint.WideHintCache.Instance = new ThumbEncodings.WideHint.WideHintCache();
        }
        public WideHintCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to its Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideHint instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// 16-bit IT instruction. Only the low halfword of raw is meaningful.
/// </summary>
public struct IfThen
{
    /// <summary>
    /// Set by the Value setter only, so TryDecode results have it.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Emit writes only bits 15..0, so any bits above that stay in raw but never reach the buffer.
    /// </summary>
    uint raw;
    /// <summary>
    /// Size is 2: Emit writes two bytes and ToInstruction reports 2.
    /// </summary>
    public const int Size = 2;
    
    /// <summary>
    /// Checked word property read by Emit.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Forces 0xBF into the high byte. The low byte keeps the condition and mask, and
                // bits above 15 of raw are passed through.
                encoded = this.raw & 4294902015u | 48896u;
            }
            else
            {
                // Assigned words come back exactly as set.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Only bits 15..8 are checked, so bits above 15 may be set and still be accepted.
            if((value & 65280u) != 48896u)
            {
                // Example: 0x0000BF18 passes, and so would 0x0001BF18, since bits above 15 are not
                // checked.
                throw new System.Exception(System.String.Format("Invalid value for t2IT: 0x{0:X8}", value));
            }
            // The mask 0xFF00 leaves bits 7..0 and everything above bit 15 free.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs two bytes. The halfword is little-endian: byte 0 is bits 7..0 and byte 1 is bits
    /// 15..8.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.IfThen instruction)
    {
        // This test accepts any halfword with high byte 0xBF. That includes halfwords whose low
        // nibble is zero, which Hint's test accepts too.
        if((data[offset + 1] & 255) == 191)
        {
            // Byte 0 is the low byte and byte 1 the high byte, unlike the four-byte order of the
            // wide encodings.
            instruction = new ThumbEncodings.IfThen
            {
                Value = data[offset] | (uint)data[offset + 1] << 8
            };
            // Any halfword reaching here passes the setter, since both test only bits 15..8.
            return true;
        }
        // A failed decode yields a default struct, which emits 0xBF00.
        instruction = default(ThumbEncodings.IfThen);
        return false;
    }
    /// <summary>
    /// First condition in bits 7..4.
    /// </summary>
    public uint Condition
    {
        // Example: halfword 0xBF18 gives condition 1 and mask 8.
        get
        {
            return (this.raw & 240u) >> 4;
        }
        // Only bits 7..4 change; the value is cut to four bits.
        set
        {
            this.raw = (this.raw & 4294967055u | (value & 15u) << 4);
        }
    }
    /// <summary>
    /// Mask in bits 3..0. The raw four bits are kept as stored.
    /// </summary>
    public uint Mask
    {
        // Example: halfword 0xBF18 gives mask 8.
        get
        {
            return this.raw & 15u;
        }
        // Only bits 3..0 change; a value of 0x1F stores 0xF.
        set
        {
            this.raw = (this.raw & 4294967280u | (value & 15u));
        }
    }
    /// <summary>
    /// Writes two bytes, low byte first.
    /// </summary>
    public int Emit(byte[] buffer, int offset)
    {
        // Value supplies 0xBF in the high byte when nothing was assigned.
        uint encoded = this.Value;
        // Only the low 16 bits of the word reach the buffer.
        buffer[offset] = (byte)encoded;
        buffer[offset + 1] = (byte)(encoded >> 8);
        // Returns 2, the same as Size.
        return 2;
    }
    public override string ToString()
    {
        // Prints the condition and mask as numbers, not as suffix letters.
        return System.String.Format("it{0} {1}", this.Condition, this.Mask);
    }
    /// <summary>
    /// The length passed is 2, matching Size.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.IfThen>(2, this, ThumbEncodings.IfThen.IfThenCache.Encoder ?? (ThumbEncodings.IfThen.IfThenCache.Encoder = new System.Func<ThumbEncodings.IfThen, byte[], int, int>(ThumbEncodings.IfThen.IfThenCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared instance and cached delegate.
    /// </summary>
    [System.Serializable]
    sealed class IfThenCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.IfThen.IfThenCache Instance;
        /// <summary>
        /// Filled by the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.IfThen, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the first use of the holder's static fields.
        /// </summary>
        static IfThenCache()
        {
            ThumbEncodings.IfThen.IfThenCache.Instance = new ThumbEncodings.IfThen.IfThenCache();
        }
        public IfThenCache()
        {
        }
        /// <summary>
        /// Writes the passed copy and returns 2.
        /// </summary>
        internal int Invoke(ThumbEncodings.IfThen instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// LDCL with immediate offset. The D bit (22) is fixed to 1, unlike LDC.
/// </summary>
public struct WideLdcl
{
    /// <summary>
    /// Only the Value setter sets this.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Word with the first halfword in bits 31..16; Offset, Coprocessor and CoprocessorRegister
    /// edit it in place.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property read by Emit.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bit 23 and bits 19..0 of raw and forces the rest.
                encoded = this.raw & 9437183u | 3981443072u;
            }
            else
            {
                // Assigned words are returned as stored.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Checks bits 31..24, 22..20 against the expected pattern. That covers bit 22 and load
            // bit 20.
            if((value & 4285530112u) != 3981443072u)
            {
                // Example: 0xED500000 passes; 0xED100000 lands here and matches WideLdc instead.
                throw new System.Exception(System.String.Format("Invalid value for t2LDCL_OFFSET: 0x{0:X8}", value));
            }
            // Free bits of the check mask 0xFF700000 are bit 23 and bits 19..0, the same bits the
            // unassigned getter keeps (0x8FFFFF).
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; a shorter buffer makes the array access throw.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdcl instruction)
    {
        // Mask 112 on byte 0 tests bits 22..20. The value 80 means D=1, W=0, L=1.
        if((data[offset] & 112) == 80 && (data[offset + 1] & 255) == 237)
        {
            // Bytes 0 and 1 give bits 23..16 and 31..24; bytes 2 and 3 give the low halfword.
            instruction = new ThumbEncodings.WideLdcl
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // The byte tests cover the setter's mask, so the setter accepts this word.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdcl);
        return false;
    }
    /// <summary>
    /// Combines three fields into one number. Bits 7..0 come from imm8, bit 8 from raw bit 23 (U),
    /// and bits 12..9 from raw bits 19..16.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm8 0x10, U set and raw bits 19..16 equal to 3. That gives 0x10 | 0x100 |
            // 0x600 = 0x710.
            return this.raw & 255u | (this.raw & 8388608u) >> 15 | (this.raw & 983040u) >> 7;
        }
        // Keep mask 0xFF70FF00 preserves bits 31..24, 22..20 and 15..8, so the opcode and both
        // register fields survive.
        set
        {
            // The setter writes the same three ranges. Value bits above 12 are dropped.
            this.raw = (this.raw & 4285595392u | (value & 255u | (value & 256u) << 15 | (value & 7680u) << 7));
        }
    }
    /// <summary>
    /// Coprocessor number in bits 11..8.
    /// </summary>
    public uint Coprocessor
    {
        // Example: raw 0x00000500 gives coprocessor 5.
        get
        {
            return (this.raw & 3840u) >> 8;
        }
        // Clears bits 11..8 only, so Offset and CoprocessorRegister are untouched.
        set
        {
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    /// <summary>
    /// CRd in bits 15..12.
    /// </summary>
    public uint CoprocessorRegister
    {
        // Example: raw 0x00003000 gives 3.
        get
        {
            return (this.raw & 61440u) >> 12;
        }
        // Keep mask 0xFFFF0FFF clears bits 15..12, then the low four bits of the value go in.
        set
        {
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the opcode with bit 22 set on an unassigned struct.
        uint encoded = this.Value;
        // Same byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    /// <summary>
    /// Prints coprocessor, register and the combined Offset as plain numbers.
    /// </summary>
    public override string ToString()
    {
        return System.String.Format("ldcl {0}, {1}, {2}", this.Coprocessor, this.CoprocessorRegister, this.Offset);
    }
    /// <summary>
    /// A copy, the length 4 and the cached delegate go into the wrapper.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdcl>(4, this, ThumbEncodings.WideLdcl.WideLdclCache.Encoder ?? (ThumbEncodings.WideLdcl.WideLdclCache.Encoder = new System.Func<ThumbEncodings.WideLdcl, byte[], int, int>(ThumbEncodings.WideLdcl.WideLdclCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdclCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdcl.WideLdclCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdcl, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static WideLdclCache()
        {
            ThumbEncodings.WideLdcl.WideLdclCache.Instance = new ThumbEncodings.WideLdcl.WideLdclCache();
        }
        public WideLdclCache()
        {
        }
        /// <summary>
        /// Forwards to Emit on the passed copy.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdcl instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// LDC with immediate offset. Same layout as LDCL but with bit 22 clear.
/// </summary>
public struct WideLdc
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Forces the opcode bits with D clear.
                encoded = this.raw & 9437183u | 3977248768u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4285530112u) != 3977248768u)
            {
                // Example: 0xED500000 has bit 22 set and is rejected here.
                throw new System.Exception(System.String.Format("Invalid value for t2LDC_OFFSET: 0x{0:X8}", value));
            }
            // Free bits match WideLdcl: bit 23 and bits 19..0.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset and needs byte 1 to be 0xED.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdc instruction)
    {
        // The value 16 means D=0, W=0, L=1.
        if((data[offset] & 112) == 16 && (data[offset + 1] & 255) == 237)
        {
            // Assembled in the usual wide order; the tests match the setter's mask.
            instruction = new ThumbEncodings.WideLdc
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // Returning true means the word was stored and hasValue is set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdc);
        return false;
    }
    /// <summary>
    /// Same three-part layout as LDCL: imm8, U at bit 8, raw 19..16 at bits 12..9.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm8 0x10, U clear and raw bits 19..16 equal to 1 give 0x10 | 0x200 =
            // 0x210.
            return this.raw & 255u | (this.raw & 8388608u) >> 15 | (this.raw & 983040u) >> 7;
        }
        set
        {
            // Value bits 12..9 go back to raw 19..16, so 0x210 restores the fields of the example
            // above.
            this.raw = (this.raw & 4285595392u | (value & 255u | (value & 256u) << 15 | (value & 7680u) << 7));
        }
    }
    /// <summary>
    /// Coprocessor number in bits 11..8.
    /// </summary>
    public uint Coprocessor
    {
        get
        {
            // Example: raw 0x00000A00 gives 10.
            return (this.raw & 3840u) >> 8;
        }
        set
        {
            // Only bits 11..8 change.
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    /// <summary>
    /// CRd in bits 15..12.
    /// </summary>
    public uint CoprocessorRegister
    {
        get
        {
            // Example: raw 0x00007000 gives 7.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the opcode with bit 22 clear when nothing was assigned.
        uint encoded = this.Value;
        // Same four-byte order as WideLdcl.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Coprocessor, register and Offset are printed as plain numbers.
        return System.String.Format("ldc {0}, {1}, {2}", this.Coprocessor, this.CoprocessorRegister, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdc>(4, this, ThumbEncodings.WideLdc.WideLdcCache.Encoder ?? (ThumbEncodings.WideLdc.WideLdcCache.Encoder = new System.Func<ThumbEncodings.WideLdc, byte[], int, int>(ThumbEncodings.WideLdc.WideLdcCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared instance and delegate.
    /// </summary>
    [System.Serializable]
    sealed class WideLdcCache
    {
        /// <summary>
        /// Created once by the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdc.WideLdcCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdc, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are first used.
        /// </summary>
        static WideLdcCache()
        {
            ThumbEncodings.WideLdc.WideLdcCache.Instance = new ThumbEncodings.WideLdc.WideLdcCache();
        }
        public WideLdcCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdc instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide LDRB with the PC as base. The Rn field is fixed to 15 by the opcode bits.
/// </summary>
public struct WideLdrbImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Word with the first halfword in bits 31..16; Offset and Register edit it directly.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bit 23 (U) and bits 15..0 and forces the rest.
                encoded = this.raw & 8454143u | 4162781184u;
            }
            else
            {
                // Assigned words are returned as stored.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Checks every bit except U, Rt and imm12.
            if((value & 4286513152u) != 4162781184u)
            {
                // Example: 0xF89F0000 passes with U set; 0xF81E0000 fails because bits 19..16 are
                // no longer all ones.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRBpci: 0x{0:X8}", value));
            }
            // Free bits of the mask 0xFF7F0000 are bit 23 and bits 15..0, matching the getter's
            // keep mask 0x80FFFF.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xF8.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrbImmediate instruction)
    {
        // Mask 127 on byte 0 ignores only bit 23 (U). The value 31 means a fixed base register of
        // 15.
        if((data[offset] & 127) == 31 && (data[offset + 1] & 255) == 248)
        {
            // Bytes are assembled as in the other wide encodings, and the setter's check covers
            // the same bits as the tests.
            instruction = new ThumbEncodings.WideLdrbImmediate
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // A true result always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrbImmediate);
        return false;
    }
    /// <summary>
    /// Bits 11..0 hold imm12 and bit 12 holds U from raw bit 23. Example: imm12 0x20 with U set
    /// reads as 0x1020.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Raw bit 23 moves down 11 places to become offset bit 12.
            return this.raw & 4095u | (this.raw & 8388608u) >> 11;
        }
        set
        {
            // Bits of the value above bit 12 are dropped.
            this.raw = (this.raw & 4286574592u | (value & 4095u | (value & 4096u) << 11));
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint Register
    {
        get
        {
            // Example: raw 0x2000 gives register 2.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change; a value of 18 stores 2.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xF81F0000 pattern on an unassigned struct.
        uint encoded = this.Value;
        // Same byte order as TryDecode reads.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // The register is printed with an r prefix, then the combined offset value.
        return System.String.Format("ldrb.w r{0}, {1}", this.Register, this.Offset);
    }
    /// <summary>
    /// A copy, the length 4 and the cached delegate go into the wrapper.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrbImmediate>(4, this, ThumbEncodings.WideLdrbImmediate.WideLdrbCache.Encoder ?? (ThumbEncodings.WideLdrbImmediate.WideLdrbCache.Encoder = new System.Func<ThumbEncodings.WideLdrbImmediate, byte[], int, int>(ThumbEncodings.WideLdrbImmediate.WideLdrbCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrbCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrbImmediate.WideLdrbCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrbImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static WideLdrbCache()
        {
            ThumbEncodings.WideLdrbImmediate.WideLdrbCache.Instance = new ThumbEncodings.WideLdrbImmediate.WideLdrbCache();
        }
        public WideLdrbCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrbImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// LDRD post-indexed.
/// </summary>
public struct WideLdrdPostIndex
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Word with the first halfword in bits 31..16; the register and offset properties edit it.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Bit 23 (U) and bits 19..0 stay; opcode bits including P=0 and W=1 are forced.
                encoded = this.raw & 9437183u | 3899654144u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Checks bits 31..24 and 22..20.
            if((value & 4285530112u) != 3899654144u)
            {
                // Example: 0xE9700000 is rejected here because bit 24 is set; WideLdrdPreIndex
                // accepts it.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRD_POST: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 19..0, the same bits the getter's keep mask 0x8FFFFF
            // holds.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xE8.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrdPostIndex instruction)
    {
        // Byte 1 of 232 puts P=0 in bit 24. The value 112 in byte 0 requires bits 22..20 all set.
        if((data[offset] & 112) == 112 && (data[offset + 1] & 255) == 232)
        {
            // Assembled in the usual wide order; the tests match the setter's mask.
            instruction = new ThumbEncodings.WideLdrdPostIndex
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with the word stored and hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrdPostIndex);
        return false;
    }
    /// <summary>
    /// Bits 7..0 hold imm8 and bit 8 holds U. The base register field is not included here.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm8 8 with U set gives 0x108.
            return this.raw & 255u | (this.raw & 8388608u) >> 15;
        }
        // Keep mask 0xFF7FFF00 preserves bits 19..8, so BaseRegister and both Rt fields survive an
        // Offset change.
        set
        {
            // Clears imm8 and U and leaves the register fields alone.
            this.raw = (this.raw & 4286578432u | (value & 255u | (value & 256u) << 15));
        }
    }
    /// <summary>
    /// Rt2 in bits 11..8.
    /// </summary>
    public uint SecondRegister
    {
        get
        {
            // Example: raw 0x00000300 gives 3.
            return (this.raw & 3840u) >> 8;
        }
        set
        {
            // Only bits 11..8 change.
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint FirstRegister
    {
        get
        {
            // Example: raw 0x00004000 gives 4.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    /// <summary>
    /// Rn in bits 19..16.
    /// </summary>
    public uint BaseRegister
    {
        get
        {
            // Example: raw 0x000D0000 gives base 13.
            return (this.raw & 983040u) >> 16;
        }
        set
        {
            // Keep mask 0xFFF0FFFF clears bits 19..16 only, leaving Offset's bits alone.
            this.raw = (this.raw & 4293984255u | (value & 15u) << 16);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xE8700000 pattern on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // The base register and offset are printed back to back with no separator.
        return System.String.Format("ldrd r{0}, r{1}, {2}{3}", new object[]
        {
            this.FirstRegister, 
            this.SecondRegister, 
            this.BaseRegister, 
            this.Offset
        });
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrdPostIndex>(4, this, ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache.Encoder ?? (ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache.Encoder = new System.Func<ThumbEncodings.WideLdrdPostIndex, byte[], int, int>(ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrdPostCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrdPostIndex, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before any static member is used.
        /// </summary>
        static WideLdrdPostCache()
        {
            ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache.Instance = new ThumbEncodings.WideLdrdPostIndex.WideLdrdPostCache();
        }
        public WideLdrdPostCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrdPostIndex instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// LDRD pre-indexed with writeback. Byte 1 is 233, so P=1.
/// </summary>
public struct WideLdrdPreIndex
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;

    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if (!hasValue)
            {
                // Forces the opcode bits with P=1 and W=1.
                encoded = this.raw & 9437183u | 3916431360u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if ((value & 4285530112u) != 3916431360u)
            {
                // Example: 0xE9500000 has bit 21 clear and is rejected here; it is the
                // WideLdrdLiteral pattern.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRD_PRE: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 19..0, as in the other LDRD forms.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            hasValue = true;
        }
    }

    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xE9.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrdPreIndex instruction)
    {
        // Bits 22..20 must all be set, which means W=1.
        if ((data[offset] & 112) == 112 && (data[offset + 1] & 255) == 233)
        {
            // The tests cover the same bits as the setter's mask, so this assignment is accepted.
            instruction = new ThumbEncodings.WideLdrdPreIndex
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always means the word was stored.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrdPreIndex);
        return false;
    }

    /// <summary>
    /// Same three-part layout as LDC. Bits 12..9 hold the raw Rn bits 19..16, so changing Offset
    /// also changes the base register.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: raw bits 19..16 equal to 13, imm8 4 and U set give 4 | 0x100 | 0x1A00 =
            // 0x1B04.
            return this.raw & 255u | (this.raw & 8388608u) >> 15 | (this.raw & 983040u) >> 7;
        }
        set
        {
            // Writing value bits 12..9 rewrites raw bits 19..16 as well.
            this.raw = (this.raw & 4285595392u | (value & 255u | (value & 256u) << 15 | (value & 7680u) << 7));
        }
    }

    /// <summary>
    /// Rt2 in bits 11..8.
    /// </summary>
    public uint SecondRegister
    {
        get
        {
            // Example: raw 0x00000500 gives 5.
            return (this.raw & 3840u) >> 8;
        }
        set
        {
            // Only bits 11..8 change.
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }

    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint FirstRegister
    {
        get
        {
            // Example: raw 0x00002000 gives 2.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }

    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xE9700000 pattern on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }

    public override string ToString()
    {
        // The trailing ! marks the writeback form.
        return System.String.Format("ldrd r{0}, r{1}, {2}!", this.FirstRegister, this.SecondRegister, this.Offset);
    }

    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrdPreIndex>(4, this, ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache.Encoder ?? (ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache.Encoder = new System.Func<ThumbEncodings.WideLdrdPreIndex, byte[], int, int>(ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache.Instance.Invoke)));
    }

    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrdPreCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrdPreIndex, byte[], int, int> Encoder;

        /// <summary>
        /// Runs before the holder's statics are first used.
        /// </summary>
        static WideLdrdPreCache()
        {
            ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache.Instance = new ThumbEncodings.WideLdrdPreIndex.WideLdrdPreCache();
        }

        public WideLdrdPreCache()
        {
        }

        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrdPreIndex instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// LDRD with immediate offset and no writeback.
/// </summary>
public struct WideLdrdLiteral
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // The forced opcode bits have P=1 and W=0.
                encoded = this.raw & 9437183u | 3914334208u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4285530112u) != 3914334208u)
            {
                // Example: a word with bit 21 set, such as 0xE9700000, is rejected here and
                // matches WideLdrdPreIndex.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRDi8: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 19..0.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xE9.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrdLiteral instruction)
    {
        // The value 80 means bit 22 set, W=0, L=1.
        if((data[offset] & 112) == 80 && (data[offset + 1] & 255) == 233)
        {
            // Assembled in the usual wide order; the setter's check covers the same bits as the
            // tests.
            instruction = new ThumbEncodings.WideLdrdLiteral
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrdLiteral);
        return false;
    }
    /// <summary>
    /// Same packing as the other LDRD immediates: imm8, U, then raw bits 19..16 at bits 12..9.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm8 2, U clear and raw bits 19..16 equal to 15 give 2 | 0x1E00 = 0x1E02.
            return this.raw & 255u | (this.raw & 8388608u) >> 15 | (this.raw & 983040u) >> 7;
        }
        set
        {
            // Value bits 12..9 go back into raw bits 19..16.
            this.raw = (this.raw & 4285595392u | (value & 255u | (value & 256u) << 15 | (value & 7680u) << 7));
        }
    }
    /// <summary>
    /// Rt2 in bits 11..8.
    /// </summary>
    public uint SecondRegister
    {
        get
        {
            // Example: raw 0x00000100 gives 1.
            return (this.raw & 3840u) >> 8;
        }
        set
        {
            // Only bits 11..8 change.
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint FirstRegister
    {
        get
        {
            // Example: raw 0x00006000 gives 6.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xE9500000 pattern when nothing was assigned.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints both registers and the combined Offset, with no writeback mark.
        return System.String.Format("ldrd r{0}, r{1}, {2}", this.FirstRegister, this.SecondRegister, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrdLiteral>(4, this, ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache.Encoder ?? (ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache.Encoder = new System.Func<ThumbEncodings.WideLdrdLiteral, byte[], int, int>(ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrdLiteralCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrdLiteral, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static WideLdrdLiteralCache()
        {
            ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache.Instance = new ThumbEncodings.WideLdrdLiteral.WideLdrdLiteralCache();
        }
        public WideLdrdLiteralCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrdLiteral instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide LDRH with the PC as base. Same layout as the LDRB form with different size bits.
/// </summary>
public struct WideLdrhImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps U and bits 15..0.
                encoded = this.raw & 8454143u | 4164878336u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4286513152u) != 4164878336u)
            {
                // Example: 0xF81F0000 lands here because bit 21 is clear; WideLdrbImmediate
                // accepts it.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRHpci: 0x{0:X8}", value));
            }
            // Free bits of the mask 0xFF7F0000 are bit 23 and bits 15..0.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xF8.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrhImmediate instruction)
    {
        // The value 63 means Rn=15 with load bit 20 and size bit 21 set.
        if((data[offset] & 127) == 63 && (data[offset + 1] & 255) == 248)
        {
            // Assembled in the usual wide order; the tests match the setter's mask.
            instruction = new ThumbEncodings.WideLdrhImmediate
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always means the word was stored.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrhImmediate);
        return false;
    }
    /// <summary>
    /// imm12 plus U in bit 12, as in the other PC-relative loads.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm12 0xFFF with U set gives 0x1FFF.
            return this.raw & 4095u | (this.raw & 8388608u) >> 11;
        }
        set
        {
            // Only imm12 and bit 23 change; value bits above 12 are dropped.
            this.raw = (this.raw & 4286574592u | (value & 4095u | (value & 4096u) << 11));
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint Register
    {
        get
        {
            // Example: raw 0x00005000 gives 5.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xF83F0000 pattern on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the register and combined offset as plain numbers.
        return System.String.Format("ldrh.w r{0}, {1}", this.Register, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrhImmediate>(4, this, ThumbEncodings.WideLdrhImmediate.WideLdrhCache.Encoder ?? (ThumbEncodings.WideLdrhImmediate.WideLdrhCache.Encoder = new System.Func<ThumbEncodings.WideLdrhImmediate, byte[], int, int>(ThumbEncodings.WideLdrhImmediate.WideLdrhCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrhCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrhImmediate.WideLdrhCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrhImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are used.
        /// </summary>
        static WideLdrhCache()
        {
            ThumbEncodings.WideLdrhImmediate.WideLdrhCache.Instance = new ThumbEncodings.WideLdrhImmediate.WideLdrhCache();
        }
        public WideLdrhCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrhImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide LDRSB, PC-relative. Byte 1 is 249, so the signed bit 24 is set.
/// </summary>
public struct WideLdrsbImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Forces the signed opcode bits.
                encoded = this.raw & 8454143u | 4179558400u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4286513152u) != 4179558400u)
            {
                // Example: 0xF81F0000 lands here because bit 24 is clear.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRSBpci: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 15..0, the same as the getter keeps.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xF9 and byte 0 must be 0x1F or 0x9F.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrsbImmediate instruction)
    {
        // Mask 127 on byte 0 ignores only bit 23, so U can take either value.
        if((data[offset] & 127) == 31 && (data[offset + 1] & 255) == 249)
        {
            // Assembled in the usual wide order; the setter accepts it because its mask covers the
            // tested bits.
            instruction = new ThumbEncodings.WideLdrsbImmediate
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrsbImmediate);
        return false;
    }
    /// <summary>
    /// imm12 with U in bit 12.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm12 0x40 with U clear gives 0x40.
            return this.raw & 4095u | (this.raw & 8388608u) >> 11;
        }
        set
        {
            // Only imm12 and bit 23 change.
            this.raw = (this.raw & 4286574592u | (value & 4095u | (value & 4096u) << 11));
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint Register
    {
        get
        {
            // Example: raw 0x00001000 gives 1.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the 0xF91F0000 pattern on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the register and combined offset as plain numbers.
        return System.String.Format("ldrsb.w r{0}, {1}", this.Register, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrsbImmediate>(4, this, ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache.Encoder ?? (ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache.Encoder = new System.Func<ThumbEncodings.WideLdrsbImmediate, byte[], int, int>(ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrsbCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrsbImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static WideLdrsbCache()
        {
            ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache.Instance = new ThumbEncodings.WideLdrsbImmediate.WideLdrsbCache();
        }
        public WideLdrsbCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrsbImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide LDRSH, PC-relative.
/// </summary>
public struct WideLdrshImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bit 23 and bits 15..0 and forces the 0xF93F0000 pattern.
                encoded = this.raw & 8454143u | 4181655552u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4286513152u) != 4181655552u)
            {
                // Example: 0xF91F0000 lands here because bit 21 is clear; WideLdrsbImmediate
                // accepts it.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRSHpci: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 15..0.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xF9.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrshImmediate instruction)
    {
        // Value 63 on byte 0 requires bits 21..16 all set, with bit 23 ignored.
        if((data[offset] & 127) == 63 && (data[offset + 1] & 255) == 249)
        {
            // Assembled in the usual wide order; the tests match the setter's mask.
            instruction = new ThumbEncodings.WideLdrshImmediate
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always means the word was stored.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrshImmediate);
        return false;
    }
    /// <summary>
    /// imm12 with U in bit 12.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: imm12 0x100 with U set gives 0x1100.
            return this.raw & 4095u | (this.raw & 8388608u) >> 11;
        }
        set
        {
            // Only imm12 and bit 23 change.
            this.raw = (this.raw & 4286574592u | (value & 4095u | (value & 4096u) << 11));
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint Register
    {
        get
        {
            // Example: raw 0x0000C000 gives 12.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the opcode on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the register and combined offset as plain numbers.
        return System.String.Format("ldrsh.w r{0}, {1}", this.Register, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrshImmediate>(4, this, ThumbEncodings.WideLdrshImmediate.WideLdrshCache.Encoder ?? (ThumbEncodings.WideLdrshImmediate.WideLdrshCache.Encoder = new System.Func<ThumbEncodings.WideLdrshImmediate, byte[], int, int>(ThumbEncodings.WideLdrshImmediate.WideLdrshCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrshCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrshImmediate.WideLdrshCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrshImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are used.
        /// </summary>
        static WideLdrshCache()
        {
            ThumbEncodings.WideLdrshImmediate.WideLdrshCache.Instance = new ThumbEncodings.WideLdrshImmediate.WideLdrshCache();
        }
        public WideLdrshCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrshImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// Wide LDR literal, PC-relative.
/// </summary>
public struct WideLdrLiteral
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bit 23 and bits 15..0 and forces the 0xF85F0000 pattern.
                encoded = this.raw & 8454143u | 4166975488u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 4286513152u) != 4166975488u)
            {
                // Example: 0xF83F0000 lands here because bits 22..21 are 01, not 10.
                throw new System.Exception(System.String.Format("Invalid value for t2LDRpci: 0x{0:X8}", value));
            }
            // Free bits are bit 23 and bits 15..0, the same as the getter keeps.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset; byte 1 must be 0xF8.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.WideLdrLiteral instruction)
    {
        // The value 95 means Rn=15 and load, with size bits 22..21 equal to 10.
        if((data[offset] & 127) == 95 && (data[offset + 1] & 255) == 248)
        {
            // Assembled in the usual wide order; the setter accepts it because its mask covers the
            // tested bits.
            instruction = new ThumbEncodings.WideLdrLiteral
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.WideLdrLiteral);
        return false;
    }
    /// <summary>
    /// imm12 with U in bit 12. Example: imm12 4 with U clear reads as 4.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Raw bit 23 moves down 11 places to offset bit 12.
            return this.raw & 4095u | (this.raw & 8388608u) >> 11;
        }
        set
        {
            // Only imm12 and bit 23 change; value bits above 12 are dropped.
            this.raw = (this.raw & 4286574592u | (value & 4095u | (value & 4096u) << 11));
        }
    }
    /// <summary>
    /// Rt in bits 15..12.
    /// </summary>
    public uint Register
    {
        get
        {
            // Example: raw 0x00003000 gives 3.
            return (this.raw & 61440u) >> 12;
        }
        set
        {
            // Only bits 15..12 change.
            this.raw = (this.raw & 4294905855u | (value & 15u) << 12);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces the opcode on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the register and combined offset as plain numbers.
        return System.String.Format("ldr.w r{0}, {1}", this.Register, this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.WideLdrLiteral>(4, this, ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache.Encoder ?? (ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache.Encoder = new System.Func<ThumbEncodings.WideLdrLiteral, byte[], int, int>(ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class WideLdrLiteralCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.WideLdrLiteral, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static WideLdrLiteralCache()
        {
            ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache.Instance = new ThumbEncodings.WideLdrLiteral.WideLdrLiteralCache();
        }
        public WideLdrLiteralCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.WideLdrLiteral instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// MRC, moving a coprocessor register to a core register.
/// </summary>
public struct CoprocessorToRegister
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout; six field properties edit it in place.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;

	/// <summary>
	/// Checked word property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Bits 4 and 20 are forced to 1 along with the opcode. Everything else in bits
				// 23..0 comes from raw.
				encoded = raw & 15728623u | 3994026000u;
			} else {
				// Returned as stored once assigned, including later field edits.
				encoded = raw;
			}
			return encoded;
		}
		set {
			// Checks the high byte, bit 20 (the L bit) and bit 4.
			if ((value & 4279238672u) != 3994026000u) {
				// Example: 0xEE100010 passes; clearing bit 4 or bit 20 of it makes the setter
				// throw.
				throw new System.Exception (System.String.Format ("Invalid value for t2MRC: 0x{0:X8}", value));
			}
			// Free bits are 23..21, 19..5 and 3..0, the same bits the getter keeps (0xEFFFEF).
			raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Reads four bytes from offset; a shorter buffer makes the array access throw.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.CoprocessorToRegister instruction)
	{
		// The tests on byte 0 and byte 2 are the L bit (20) and bit 4 respectively.
		if ((data [offset] & 16) == 16 && (data [offset + 1] & 255) == 238 && (data [offset + 2] & 16) == 16) {
			// Assembled in the usual wide order; the three tests cover the setter's mask
			// 0xFF100010, so it accepts the word.
			instruction = new ThumbEncodings.CoprocessorToRegister { Value = (uint)data [offset] << 16 | (uint)data [offset + 1] << 24 | data[offset + 2] | (uint)data [offset + 3] << 8 };
			// True always comes with hasValue set.
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.CoprocessorToRegister);
		return false;
	}

	/// <summary>
	/// CRm in bits 3..0.
	/// </summary>
	public uint Crm
	{
		get
		{
			// Example: raw low nibble 7 gives CRm 7.
			return raw & 15u;
		}
		set
		{
			// Only bits 3..0 change.
			raw = (raw & 4294967280u | (value & 15u));
		}
	}

	/// <summary>
	/// opc2 in bits 7..5, three bits.
	/// </summary>
	public uint Opcode2
	{
		get
		{
			// Example: raw 0x60 gives opc2 3.
			return (raw & 224u) >> 5;
		}
		set
		{
			// Keep mask 0xFFFFFF1F clears bits 7..5; bit 4 is left as it was.
			raw = (raw & 4294967071u | (value & 7u) << 5);
		}
	}

	/// <summary>
	/// Coprocessor number in bits 11..8.
	/// </summary>
	public uint CoprocessorNumber
	{
		get
		{
			// Example: raw 0x00000F00 gives 15.
			return (raw & 3840u) >> 8;
		}
		set
		{
			// Only bits 11..8 change.
			raw = (raw & 4294963455u | (value & 15u) << 8);
		}
	}

	/// <summary>
	/// Rt in bits 15..12.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: raw 0x00002000 gives 2.
			return (raw & 61440u) >> 12;
		}
		set
		{
			// Only bits 15..12 change.
			raw = (raw & 4294905855u | (value & 15u) << 12);
		}
	}

	/// <summary>
	/// CRn in bits 19..16.
	/// </summary>
	public uint Crn
	{
		get
		{
			// Example: raw 0x00030000 gives 3.
			return (raw & 983040u) >> 16;
		}
		set
		{
			// Keep mask 0xFFF0FFFF clears bits 19..16 only; bit 20 stays.
			raw = (raw & 4293984255u | (value & 15u) << 16);
		}
	}

	/// <summary>
	/// opc1 in bits 23..21, three bits.
	/// </summary>
	public uint Opcode1
	{
		get
		{
			// Example: raw 0x00400000 gives 2.
			return (raw & 14680064u) >> 21;
		}
		set
		{
			// Keep mask 0xFF1FFFFF clears bits 23..21 only.
			raw = (raw & 4280287231u | (value & 7u) << 21);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces bits 20 and 4 and the 0xEE high byte on an unassigned struct.
		uint encoded = this.Value;
		// Same four-byte order as the other wide encodings.
		buffer[offset] = (byte)(encoded >> 16);
		buffer[offset + 1] = (byte)(encoded >> 24);
		buffer[offset + 2] = (byte)encoded;
		buffer[offset + 3] = (byte)(encoded >> 8);
		// Always 4.
		return 4;
	}

	public override string ToString()
	{
		// The argument order follows the assembler form: coprocessor, opc1, Rt, CRn, CRm, opc2.
		return System.String.Format("mrc {0}, {1}, r{2}, {3}, {4}, {5}", new object[]
		{
			this.CoprocessorNumber, 
			this.Opcode1, 
			this.Rt, 
			this.Crn, 
			this.Crm, 
			this.Opcode2
		});
	}

	/// <summary>
	/// Wraps a copy with length 4 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.CoprocessorToRegister>(4, this, ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache.Encoder ?? (ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache.Encoder = new System.Func<ThumbEncodings.CoprocessorToRegister, byte[], int, int>(ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class CoprocessorToRegisterCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache Instance;
		/// <summary>
		/// Null until the first ToInstruction call.
		/// </summary>
		public static System.Func<ThumbEncodings.CoprocessorToRegister, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static CoprocessorToRegisterCache()
		{
			ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache.Instance = new ThumbEncodings.CoprocessorToRegister.CoprocessorToRegisterCache();
		}

		public CoprocessorToRegisterCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.CoprocessorToRegister instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit ADD with a 3-bit immediate.
/// </summary>
public struct AddImmediate3
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 matter; Emit writes nothing above them.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes, the count Emit writes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Forces bits 15..9 and keeps the low nine bits.
				encoded = this.raw & 4294902271u | 7168u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			// Bits 15..9 must match; bit 9 separates this from register ADD.
			if ((value & 65024u) != 7168u) {
				// Example: 0x1800 has bit 9 clear and lands here; it is the AddRegister pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tADDi3: 0x{0:X8}", value));
			}
			// The mask 0xFE00 covers only bits 15..9, so bits 8..0 and anything above bit 15 are
			// free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset; the low byte comes first.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.AddImmediate3 instruction)
	{
		// Mask 254 ignores bit 8 of the halfword, which holds the top imm3 bit.
		if ((data [offset + 1] & 254) == 28) {
			// Byte 0 is bits 7..0 and byte 1 bits 15..8.
			instruction = new ThumbEncodings.AddImmediate3 { Value = data[offset] | (uint)data[offset + 1] << 8 };
			// The test and the setter check the same bits, so the setter accepts this.
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x1C00.
		instruction = default(ThumbEncodings.AddImmediate3);
		return false;
	}

	/// <summary>
	/// Rd in bits 2..0.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x1CD1 gives Rd 1, Rn 2 and imm3 3.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change; a value of 9 stores 1.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rn in bits 5..3.
	/// </summary>
	public uint Rn
	{
		get
		{
			// Example: halfword 0x1CD1 gives Rn 2.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	/// <summary>
	/// imm3 in bits 8..6, a value from 0 to 7.
	/// </summary>
	public uint Imm3
	{
		get
		{
			// Example: halfword 0x1CD1 gives imm3 3.
			return (this.raw & 448u) >> 6;
		}
		set
		{
			// Keep mask 0xFFFFFE3F clears bits 8..6; values above 7 are cut to three bits.
			this.raw = (this.raw & 4294966847u | (value & 7u) << 6);
		}
	}

	/// <summary>
	/// Writes two bytes, low byte first, and returns 2.
	/// </summary>
	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x1C00 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first, the order TryDecode reads.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rd and Rn with an r prefix and the immediate as a number.
		return System.String.Format("add r{0}, r{1}, {2}", this.Rd, this.Rn, this.Imm3);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.AddImmediate3>(2, this, ThumbEncodings.AddImmediate3.AddImmediate3Cache.Encoder ?? (ThumbEncodings.AddImmediate3.AddImmediate3Cache.Encoder = new System.Func<ThumbEncodings.AddImmediate3, byte[], int, int>(ThumbEncodings.AddImmediate3.AddImmediate3Cache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class AddImmediate3Cache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.AddImmediate3.AddImmediate3Cache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.AddImmediate3, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static AddImmediate3Cache()
		{
			ThumbEncodings.AddImmediate3.AddImmediate3Cache.Instance = new ThumbEncodings.AddImmediate3.AddImmediate3Cache();
		}

		public AddImmediate3Cache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.AddImmediate3 instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit ADD with an 8-bit immediate; the register is both source and destination.
/// </summary>
public struct AddImmediate8
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 (0x07FF) and forces 0x3000.
				encoded = this.raw & 4294903807u | 12288u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 12288u) {
				// Example: 0x3805 has bits 15..11 equal to 00111 and lands here; it matches
				// SubImmediate8.
				throw new System.Exception (System.String.Format ("Invalid value for tADDi8: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.AddImmediate8 instruction)
	{
		// The top five bits must be 00110.
		if ((data [offset + 1] & 248) == 48) {
			// Low byte from byte 0, high byte from byte 1; the setter accepts any halfword that
			// passed the test.
			instruction = new ThumbEncodings.AddImmediate8 { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.AddImmediate8);
		return false;
	}

	/// <summary>
	/// imm8 in bits 7..0, from 0 to 255.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0x3205 gives imm8 5.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change; 256 stores 0.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rdn in bits 10..8, only r0 to r7.
	/// </summary>
	public uint Rdn
	{
		get
		{
			// Example: halfword 0x3205 gives Rdn 2.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Keep mask 0xFFFFF8FF clears bits 10..8 only.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x3000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the register with an r prefix and the immediate as a number.
		return System.String.Format("add r{0}, {1}", this.Rdn, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.AddImmediate8>(2, this, ThumbEncodings.AddImmediate8.AddImmediate8Cache.Encoder ?? (ThumbEncodings.AddImmediate8.AddImmediate8Cache.Encoder = new System.Func<ThumbEncodings.AddImmediate8, byte[], int, int>(ThumbEncodings.AddImmediate8.AddImmediate8Cache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class AddImmediate8Cache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.AddImmediate8.AddImmediate8Cache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.AddImmediate8, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static AddImmediate8Cache()
		{
			ThumbEncodings.AddImmediate8.AddImmediate8Cache.Instance = new ThumbEncodings.AddImmediate8.AddImmediate8Cache();
		}

		public AddImmediate8Cache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.AddImmediate8 instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit three-register ADD.
/// </summary>
public struct AddRegister
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 8..0 and forces 0x1800.
				encoded = this.raw & 4294902271u | 6144u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65024u) != 6144u) {
				// Example: 0x1C00 has bit 9 set and lands here; it is the AddImmediate3 pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tADDrr: 0x{0:X8}", value));
			}
			// The mask 0xFE00 leaves bits 8..0 free for the three registers.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.AddRegister instruction)
	{
		// Bit 9 clear separates this from the imm3 form.
		if ((data [offset + 1] & 254) == 24) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.AddRegister { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.AddRegister);
		return false;
	}

	/// <summary>
	/// Rd in bits 2..0.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x18D1 gives Rd 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rn in bits 5..3.
	/// </summary>
	public uint Rn
	{
		get
		{
			// Example: halfword 0x18D1 gives Rn 2.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	/// <summary>
	/// Rm in bits 8..6.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x18D1 gives Rm 3.
			return (this.raw & 448u) >> 6;
		}
		set
		{
			// Only bits 8..6 change.
			this.raw = (this.raw & 4294966847u | (value & 7u) << 6);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x1800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints all three registers with an r prefix.
		return System.String.Format("add r{0}, r{1}, r{2}", this.Rd, this.Rn, this.Rm);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.AddRegister>(2, this, ThumbEncodings.AddRegister.AddRegisterCache.Encoder ?? (ThumbEncodings.AddRegister.AddRegisterCache.Encoder = new System.Func<ThumbEncodings.AddRegister, byte[], int, int>(ThumbEncodings.AddRegister.AddRegisterCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class AddRegisterCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.AddRegister.AddRegisterCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.AddRegister, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static AddRegisterCache()
		{
			ThumbEncodings.AddRegister.AddRegisterCache.Instance = new ThumbEncodings.AddRegister.AddRegisterCache();
		}

		public AddRegisterCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.AddRegister instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// ADD SP, SP, #imm7. Bit 7 is clear; SubSpImmediate has the same layout with bit 7 set.
/// </summary>
public struct AddSpImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 6..0, with bit 7 cleared by the opcode.
				encoded = this.raw & 4294901887u | 45056u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65408u) != 45056u) {
				// Example: 0xB081 has bit 7 set and lands here; it is the SubSpImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tADDspi: 0x{0:X8}", value));
			}
			// The mask 0xFF80 leaves bits 6..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.AddSpImmediate instruction)
	{
		// Byte 0 bit 7 must be 0, which separates this from SUB SP.
		if ((data [offset] & 128) == 0 && (data [offset + 1] & 255) == 176) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.AddSpImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.AddSpImmediate);
		return false;
	}

	/// <summary>
	/// imm7 in bits 6..0. It is the encoded field and not multiplied by 4.
	/// </summary>
	public uint Imm7
	{
		get
		{
			// Example: halfword 0xB004 gives 4.
			return this.raw & 127u;
		}
		set
		{
			// Only bits 6..0 change; 128 stores 0, so bit 7 stays clear.
			this.raw = (this.raw & 4294967168u | (value & 127u));
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0xB000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// The register position is printed as the literal text $Rdn.
		return System.String.Format("add $Rdn, {0}", this.Imm7);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.AddSpImmediate>(2, this, ThumbEncodings.AddSpImmediate.AddSpImmediateCache.Encoder ?? (ThumbEncodings.AddSpImmediate.AddSpImmediateCache.Encoder = new System.Func<ThumbEncodings.AddSpImmediate, byte[], int, int>(ThumbEncodings.AddSpImmediate.AddSpImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class AddSpImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.AddSpImmediate.AddSpImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.AddSpImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static AddSpImmediateCache()
		{
			ThumbEncodings.AddSpImmediate.AddSpImmediateCache.Instance = new ThumbEncodings.AddSpImmediate.AddSpImmediateCache();
		}

		public AddSpImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.AddSpImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit ADR.
/// </summary>
public struct AdrLiteral
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0xA000.
				encoded = this.raw & 4294903807u | 40960u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 40960u) {
				// Example: 0xA805 has bit 11 set and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tADR: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.AdrLiteral instruction)
	{
		// Mask 248 tests bits 15..11 of the halfword; value 160 means 10100.
		if ((data [offset + 1] & 248) == 160) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.AdrLiteral { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.AdrLiteral);
		return false;
	}

	/// <summary>
	/// imm8 as encoded, with no word scaling.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0xA310 gives 0x10.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rd in bits 10..8.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0xA310 gives Rd 3.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0xA000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the register and the encoded immediate.
		return System.String.Format("adr r{0}, {1}", this.Rd, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.AdrLiteral>(2, this, ThumbEncodings.AdrLiteral.AdrLiteralCache.Encoder ?? (ThumbEncodings.AdrLiteral.AdrLiteralCache.Encoder = new System.Func<ThumbEncodings.AdrLiteral, byte[], int, int>(ThumbEncodings.AdrLiteral.AdrLiteralCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class AdrLiteralCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.AdrLiteral.AdrLiteralCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.AdrLiteral, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static AdrLiteralCache()
		{
			ThumbEncodings.AdrLiteral.AdrLiteralCache.Instance = new ThumbEncodings.AdrLiteral.AdrLiteralCache();
		}

		public AdrLiteralCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.AdrLiteral instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit unconditional branch.
/// </summary>
public struct UnconditionalBranch
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0xE000.
				encoded = this.raw & 4294903807u | 57344u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 57344u) {
				// Example: 0xE800 has bit 11 set and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tB: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves the 11 offset bits free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.UnconditionalBranch instruction)
	{
		// Value 224 on the high byte means bits 15..11 equal 11100.
		if ((data [offset + 1] & 248) == 224) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.UnconditionalBranch { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.UnconditionalBranch);
		return false;
	}

	/// <summary>
	/// imm11 in bits 10..0, neither sign-extended nor scaled.
	/// </summary>
	public uint Imm11
	{
		get
		{
			// Example: halfword 0xE7FE gives 0x7FE.
			return this.raw & 2047u;
		}
		set
		{
			// Keep mask 0xFFFFF800 clears bits 10..0; value bits above 10 are dropped.
			this.raw = (this.raw & 4294965248u | (value & 2047u));
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0xE000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the raw imm11 as a number.
		return System.String.Format("b {0}", this.Imm11);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.UnconditionalBranch>(2, this, ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache.Encoder ?? (ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache.Encoder = new System.Func<ThumbEncodings.UnconditionalBranch, byte[], int, int>(ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class UnconditionalBranchCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.UnconditionalBranch, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static UnconditionalBranchCache()
		{
			ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache.Instance = new ThumbEncodings.UnconditionalBranch.UnconditionalBranchCache();
		}

		public UnconditionalBranchCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.UnconditionalBranch instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// BL. It has the same offset layout as t2B but bits 15, 14 and 12 are all set.
/// </summary>
public struct BranchLink
{
	/// <summary>
	/// Set only through the Value setter.
	/// </summary>
	bool hasValue;
	/// <summary>
	/// Instruction word in the two-halfword layout.
	/// </summary>
	uint raw;
	/// <summary>
	/// Four bytes.
	/// </summary>
	public const int Size = 4;

	/// <summary>
	/// Checked word property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// A default struct gets the BL opcode bits with the offset taken from raw.
				encoded = this.raw & 134164479u | 4026585088u;
			} else {
				// Returned as stored once assigned, including Offset edits.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 4160802816u) != 4026585088u) {
				// Example: 0xF0009000 has bit 14 clear and lands here; WideBranch accepts it.
				throw new System.Exception (System.String.Format ("Invalid value for tBL: 0x{0:X8}", value));
			}
			// Free bits are 26..16, 13 and 11..0, matching the getter's keep mask 0x07FF2FFF.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}
    /// <summary>
    /// Reads four bytes from offset; a shorter buffer makes the array access throw.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.BranchLink instruction)
    {
        // The value 208 requires bits 15, 14 and 12 all set.
        if((data[offset + 1] & 248) == 240 && (data[offset + 3] & 208) == 208)
        {
            // Assembled in the usual wide order; the tests cover the setter's mask 0xF800D000, so
            // it accepts the word.
            instruction = new ThumbEncodings.BranchLink
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.BranchLink);
        return false;
    }
    /// <summary>
    /// The same 24-bit field layout as WideBranch. The J bits are kept as stored.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: raw bit 11 set alone gives offset 0x200000, bit 21 of the field.
            return this.raw & 2047u | (this.raw & 67043328u) >> 5 | (this.raw & 2048u) << 10 | (this.raw & 8192u) << 9 | (this.raw & 67108864u) >> 3;
        }
        set
        {
            // Bits above 23 of the value are dropped.
            this.raw = (this.raw & 4160802816u | (value & 2047u | (value & 2095104u) << 5 | (value & 2097152u) >> 10 | (value & 4194304u) >> 9 | (value & 8388608u) << 3));
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces 0xF000D000 on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the raw 24-bit field as a number.
        return System.String.Format("bl {0}", this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.BranchLink>(4, this, ThumbEncodings.BranchLink.BranchLinkCache.Encoder ?? (ThumbEncodings.BranchLink.BranchLinkCache.Encoder = new System.Func<ThumbEncodings.BranchLink, byte[], int, int>(ThumbEncodings.BranchLink.BranchLinkCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class BranchLinkCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.BranchLink.BranchLinkCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.BranchLink, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static BranchLinkCache()
        {
            ThumbEncodings.BranchLink.BranchLinkCache.Instance = new ThumbEncodings.BranchLink.BranchLinkCache();
        }
        public BranchLinkCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.BranchLink instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// BLX immediate. Bit 12 is clear and bit 0 must be 0.
/// </summary>
public struct BranchLinkExchangeImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Instruction word in the two-halfword layout.
    /// </summary>
    uint raw;
    /// <summary>
    /// Four bytes.
    /// </summary>
    public const int Size = 4;
    
    /// <summary>
    /// Checked word property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // The keep mask drops bit 0, so a default struct always emits an even low
                // halfword.
                encoded = this.raw & 134164478u | 4026580992u;
            }
            else
            {
                // Returned as stored once assigned, odd or not.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Bit 0 is part of the checked pattern, so an odd word throws.
            if((value & 4160802817u) != 4026580992u)
            {
                // Example: 0xF000C001 has bit 0 set and lands here.
                throw new System.Exception(System.String.Format("Invalid value for tBLXi: 0x{0:X8}", value));
            }
            // The mask 0xF800D001 leaves bits 26..16, 13 and 11..1 free.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Reads four bytes from offset.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.BranchLinkExchangeImmediate instruction)
    {
        // Byte 2 bit 0 is tested directly. The value 192 means bits 15 and 14 are set and bit 12
        // is clear.
        if((data[offset + 1] & 248) == 240 && (data[offset + 2] & 1) == 0 && (data[offset + 3] & 208) == 192)
        {
            // Assembled in the usual wide order; the three tests match the setter's mask, so it
            // accepts the word.
            instruction = new ThumbEncodings.BranchLinkExchangeImmediate
            {
                Value = (uint)data[offset] << 16 | (uint)data[offset + 1] << 24 | data[offset + 2] | (uint)data[offset + 3] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.BranchLinkExchangeImmediate);
        return false;
    }
    /// <summary>
    /// The getter returns bit 0 as well. Because bit 0 is always zero here, the result is always
    /// even.
    /// </summary>
    public uint Offset
    {
        get
        {
            // Example: raw 0x00000010 gives offset 0x10.
            return this.raw & 2047u | (this.raw & 67043328u) >> 5 | (this.raw & 2048u) << 10 | (this.raw & 8192u) << 9 | (this.raw & 67108864u) >> 3;
        }
        set
        {
            // Setting an odd offset writes bit 0 into raw, and the Value getter only returns raw
            // once a value has been assigned.
            this.raw = (this.raw & 4160802816u | (value & 2047u | (value & 2095104u) << 5 | (value & 2097152u) >> 10 | (value & 4194304u) >> 9 | (value & 8388608u) << 3));
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces 0xF000C000 and clears bit 0 on an unassigned struct.
        uint encoded = this.Value;
        // Same four-byte order as the other wide encodings.
        buffer[offset] = (byte)(encoded >> 16);
        buffer[offset + 1] = (byte)(encoded >> 24);
        buffer[offset + 2] = (byte)encoded;
        buffer[offset + 3] = (byte)(encoded >> 8);
        // Always 4.
        return 4;
    }
    public override string ToString()
    {
        // Prints the raw offset field as a number.
        return System.String.Format("blx {0}", this.Offset);
    }
    /// <summary>
    /// Wraps a copy with length 4 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.BranchLinkExchangeImmediate>(4, this, ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache.Encoder ?? (ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache.Encoder = new System.Func<ThumbEncodings.BranchLinkExchangeImmediate, byte[], int, int>(ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class BranchLinkExchangeImmediateCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.BranchLinkExchangeImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are used.
        /// </summary>
        static BranchLinkExchangeImmediateCache()
        {
            ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache.Instance = new ThumbEncodings.BranchLinkExchangeImmediate.BranchLinkExchangeImmediateCache();
        }
        public BranchLinkExchangeImmediateCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.BranchLinkExchangeImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// BLX with a register operand.
/// </summary>
public struct BranchLinkExchangeRegister
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!hasValue) {
				// Bits 6..3 are kept for the register; bits 2..0 are forced to zero.
				encoded = this.raw & 4294901880u | 18304u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			// Bits 2..0 must be zero along with the fixed high bits.
			if ((value & 65415u) != 18304u) {
				// Example: 0x4700 has bit 7 clear and lands here; it is the BranchExchange
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tBLXr: 0x{0:X8}", value));
			}
			// The mask 0xFF87 leaves only bits 6..3 free, so the register is the sole operand.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.BranchLinkExchangeRegister instruction)
	{
		// Mask 135 tests bit 7 and bits 2..0. Bit 7 set separates BLX from BX.
		if ((data [offset] & 135) == 128 && (data [offset + 1] & 255) == 71) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.BranchLinkExchangeRegister { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x4780.
		instruction = default(ThumbEncodings.BranchLinkExchangeRegister);
		return false;
	}

	/// <summary>
	/// A four-bit register in bits 6..3, so r8 to r15 can be expressed.
	/// </summary>
	public uint Register
	{
		get
		{
			// Example: halfword 0x47F0 gives register 14.
			return (this.raw & 120u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFFF87 clears bits 6..3 only, so bit 7 and bits 2..0 stay.
			this.raw = (this.raw & 4294967175u | (value & 15u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4780 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints only the register number, without an r prefix.
		return System.String.Format("blx {0}", this.Register);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.BranchLinkExchangeRegister>(2, this, ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache.Encoder ?? (ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache.Encoder = new System.Func<ThumbEncodings.BranchLinkExchangeRegister, byte[], int, int>(ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class BranchLinkExchangeRegisterCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.BranchLinkExchangeRegister, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static BranchLinkExchangeRegisterCache()
		{
			ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache.Instance = new ThumbEncodings.BranchLinkExchangeRegister.BranchLinkExchangeRegisterCache();
		}

		public BranchLinkExchangeRegisterCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.BranchLinkExchangeRegister instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// BX with a register operand; bit 7 is clear.
/// </summary>
public struct BranchExchange
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 6..3 and forces 0x4700, leaving bit 7 and bits 2..0 clear.
				encoded = this.raw & 4294901880u | 18176u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65415u) != 18176u) {
				// Example: 0x4780 has bit 7 set and lands here; it is the
				// BranchLinkExchangeRegister pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tBX: 0x{0:X8}", value));
			}
			// The mask 0xFF87 leaves only bits 6..3 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.BranchExchange instruction)
	{
		// Bit 7 clear and bits 2..0 zero.
		if ((data [offset] & 135) == 0 && (data [offset + 1] & 255) == 71) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.BranchExchange { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x4700.
		instruction = default(ThumbEncodings.BranchExchange);
		return false;
	}

	/// <summary>
	/// Register in bits 6..3, four bits.
	/// </summary>
	public uint Register
	{
		get
		{
			// Example: halfword 0x4770 gives register 14.
			return (this.raw & 120u) >> 3;
		}
		set
		{
			// Only bits 6..3 change.
			this.raw = (this.raw & 4294967175u | (value & 15u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4700 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the register with an r prefix.
		return System.String.Format("bx r{0}", this.Register);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.BranchExchange>(2, this, ThumbEncodings.BranchExchange.BranchExchangeCache.Encoder ?? (ThumbEncodings.BranchExchange.BranchExchangeCache.Encoder = new System.Func<ThumbEncodings.BranchExchange, byte[], int, int>(ThumbEncodings.BranchExchange.BranchExchangeCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class BranchExchangeCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.BranchExchange.BranchExchangeCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.BranchExchange, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static BranchExchangeCache()
		{
			ThumbEncodings.BranchExchange.BranchExchangeCache.Instance = new ThumbEncodings.BranchExchange.BranchExchangeCache();
		}

		public BranchExchangeCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.BranchExchange instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit conditional branch.
/// </summary>
public struct ConditionalBranch
{
	/// <summary>
	/// Set only through the Value setter.
	/// </summary>
	bool hasValue;
	/// <summary>
	/// Only bits 15..0 are emitted.
	/// </summary>
	uint raw;
	/// <summary>
	/// Two bytes.
	/// </summary>
	public const int Size = 2;

    /// <summary>
    /// Checked halfword property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Forces bits 15..12 and keeps the condition and imm8.
                encoded = this.raw & 4294905855u | 53248u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 61440u) != 53248u)
            {
                // Example: 0xE000 has bits 15..12 equal to 1110 and lands here.
                throw new System.Exception(System.String.Format("Invalid value for tBcc: 0x{0:X8}", value));
            }
            // The mask 0xF000 leaves bits 11..0 free for condition and offset.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs two bytes from offset.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.ConditionalBranch instruction)
    {
        // This test accepts every condition value, including 14 and 15.
        if((data[offset + 1] & 240) == 208)
        {
            // Low byte from byte 0; the setter accepts any halfword that passed the test.
            instruction = new ThumbEncodings.ConditionalBranch
            {
                Value = data[offset] | (uint)data[offset + 1] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.ConditionalBranch);
        return false;
    }
    /// <summary>
    /// imm8 as encoded, neither sign-extended nor scaled.
    /// </summary>
    public uint Imm8
    {
        get
        {
            // Example: halfword 0xD110 gives imm8 0x10.
            return this.raw & 255u;
        }
        set
        {
            // Only bits 7..0 change.
            this.raw = (this.raw & 4294967040u | (value & 255u));
        }
    }
    /// <summary>
    /// Condition in bits 11..8.
    /// </summary>
    public uint Condition
    {
        get
        {
            // Example: halfword 0xD110 gives condition 1.
            return (this.raw & 3840u) >> 8;
        }
        set
        {
            // Keep mask 0xFFFFF0FF clears bits 11..8 only.
            this.raw = (this.raw & 4294963455u | (value & 15u) << 8);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces 0xD000 on an unassigned struct.
        uint encoded = this.Value;
        // Low byte first.
        buffer[offset] = (byte)encoded;
        buffer[offset + 1] = (byte)(encoded >> 8);
        // Always 2.
        return 2;
    }
    public override string ToString()
    {
        // The condition is not shown in the text.
        return System.String.Format("b {0}", this.Imm8);
    }
    /// <summary>
    /// Wraps a copy with length 2 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.ConditionalBranch>(2, this, ThumbEncodings.ConditionalBranch.ConditionalBranchCache.Encoder ?? (ThumbEncodings.ConditionalBranch.ConditionalBranchCache.Encoder = new System.Func<ThumbEncodings.ConditionalBranch, byte[], int, int>(ThumbEncodings.ConditionalBranch.ConditionalBranchCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class ConditionalBranchCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.ConditionalBranch.ConditionalBranchCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.ConditionalBranch, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static ConditionalBranchCache()
        {
            ThumbEncodings.ConditionalBranch.ConditionalBranchCache.Instance = new ThumbEncodings.ConditionalBranch.ConditionalBranchCache();
        }
        public ConditionalBranchCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.ConditionalBranch instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// CMP with an 8-bit immediate.
/// </summary>
public struct CompareImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x2800.
				encoded = this.raw & 4294903807u | 10240u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 10240u) {
				// Example: 0x2000 has bit 11 clear and lands here; it is the MovImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tCMPi8: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.CompareImmediate instruction)
	{
		// Value 40 on the high byte means bits 15..11 equal 00101.
		if ((data [offset + 1] & 248) == 40) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.CompareImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.CompareImmediate);
		return false;
	}

	/// <summary>
	/// imm8 in bits 7..0.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0x2A0F gives 15.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rn in bits 10..8.
	/// </summary>
	public uint Rn
	{
		get
		{
			// Example: halfword 0x2A0F gives Rn 2.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x2800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the register with an r prefix and the immediate as a number.
		return System.String.Format("cmp r{0}, {1}", this.Rn, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.CompareImmediate>(2, this, ThumbEncodings.CompareImmediate.CompareImmediateCache.Encoder ?? (ThumbEncodings.CompareImmediate.CompareImmediateCache.Encoder = new System.Func<ThumbEncodings.CompareImmediate, byte[], int, int>(ThumbEncodings.CompareImmediate.CompareImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class CompareImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.CompareImmediate.CompareImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.CompareImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static CompareImmediateCache()
		{
			ThumbEncodings.CompareImmediate.CompareImmediateCache.Instance = new ThumbEncodings.CompareImmediate.CompareImmediateCache();
		}

		public CompareImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.CompareImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit hint. It shares the 0xBF high byte with IT but requires a zero low nibble.
/// </summary>
public struct Hint
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps only bits 7..4 of the low halfword.
				encoded = this.raw & 4294902000u | 48896u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			// Bits 3..0 must be zero, and the high byte must be 0xBF.
			if ((value & 65295u) != 48896u) {
				// Example: 0xBF18 has a nonzero low nibble and lands here; IfThen accepts it.
				throw new System.Exception (System.String.Format ("Invalid value for tHINT: 0x{0:X8}", value));
			}
			// The mask 0xFF0F leaves only bits 7..4 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.Hint instruction)
	{
		// Byte 0 must have a zero low nibble and byte 1 must be 0xBF.
		if ((data [offset] & 15) == 0 && (data [offset + 1] & 255) == 191) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.Hint { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0xBF00.
		instruction = default(ThumbEncodings.Hint);
		return false;
	}

	/// <summary>
	/// Hint number in bits 7..4.
	/// </summary>
	public uint Option
	{
		get
		{
			// Example: halfword 0xBF20 gives option 2.
			return (this.raw & 240u) >> 4;
		}
		set
		{
			// Keep mask 0xFFFFFF0F clears bits 7..4 only.
			this.raw = (this.raw & 4294967055u | (value & 15u) << 4);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0xBF00 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the option as a plain number.
		return System.String.Format("hint {0}", this.Option);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.Hint>(2, this, ThumbEncodings.Hint.HintCache.Encoder ?? (ThumbEncodings.Hint.HintCache.Encoder = new System.Func<ThumbEncodings.Hint, byte[], int, int>(ThumbEncodings.Hint.HintCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class HintCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.Hint.HintCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.Hint, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static HintCache()
		{
			ThumbEncodings.Hint.HintCache.Instance = new ThumbEncodings.Hint.HintCache();
		}

		public HintCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.Hint instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit LDRB with an immediate offset.
/// </summary>
public struct LdrbImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps the low eleven bits and forces bits 15..11.
				encoded = this.raw & 4294903807u | 30720u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 30720u) {
				// Example: 0x7000 has bit 11 clear and lands here; it is the StrbImmediate
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRBi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrbImmediate instruction)
	{
		// Value 120 on the high byte means bits 15..11 equal 01111.
		if ((data [offset + 1] & 248) == 120) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LdrbImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrbImmediate);
		return false;
	}

	/// <summary>
	/// Rt in bits 2..0.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x78A1 gives Rt 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Reads and writes the eight bits 10..3 as one number, so the value covers the bits between Rt
	/// and the opcode.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x78A1 gives 0x14, since 0x78A1 & 0x7F8 is 0xA0.
			return (this.raw & 2040u) >> 3;
		}
		set
		{
			// Value bits above 7 are dropped.
			this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x7800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the eight-bit value from bits 10..3.
		return System.String.Format("ldrb r{0}, {1}", this.Rt, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrbImmediate>(2, this, ThumbEncodings.LdrbImmediate.LdrbImmediateCache.Encoder ?? (ThumbEncodings.LdrbImmediate.LdrbImmediateCache.Encoder = new System.Func<ThumbEncodings.LdrbImmediate, byte[], int, int>(ThumbEncodings.LdrbImmediate.LdrbImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrbImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrbImmediate.LdrbImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrbImmediate, byte[], int, int> Encoder;
		
		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static LdrbImmediateCache()
		{
			ThumbEncodings.LdrbImmediate.LdrbImmediateCache.Instance = new ThumbEncodings.LdrbImmediate.LdrbImmediateCache();
		}

		public LdrbImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrbImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit LDRH with an immediate offset. It uses the same field properties as LdrbImmediate.
/// </summary>
public struct LdrhImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x8800.
				encoded = this.raw & 4294903807u | 34816u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 34816u) {
				// Example: 0x8000 has bit 11 clear and lands here; it is the StrhImmediate
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRHi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrhImmediate instruction)
	{
		// Value 136 on the high byte means bits 15..11 equal 10001.
		if ((data [offset + 1] & 248) == 136) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LdrhImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrhImmediate);
		return false;
	}

	/// <summary>
	/// Rt in bits 2..0.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x8843 gives Rt 3.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Eight bits 10..3, as in LdrbImmediate.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x8843 gives 8, since 0x8843 & 0x7F8 is 0x40.
			return (this.raw & 2040u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFF807 clears bits 10..3; value bits above 7 are dropped.
			this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x8800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the eight-bit value from bits 10..3.
		return System.String.Format("ldrh r{0}, {1}", this.Rt, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrhImmediate>(2, this, ThumbEncodings.LdrhImmediate.LdrhImmediateCache.Encoder ?? (ThumbEncodings.LdrhImmediate.LdrhImmediateCache.Encoder = new System.Func<ThumbEncodings.LdrhImmediate, byte[], int, int>(ThumbEncodings.LdrhImmediate.LdrhImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrhImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrhImmediate.LdrhImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrhImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static LdrhImmediateCache()
		{
			ThumbEncodings.LdrhImmediate.LdrhImmediateCache.Instance = new ThumbEncodings.LdrhImmediate.LdrhImmediateCache();
		}
		
		public LdrhImmediateCache()
		{
		}
		
		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrhImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit LDR with an immediate offset.
/// </summary>
public struct LdrImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x6800.
				encoded = this.raw & 4294903807u | 26624u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 26624u) {
				// Example: 0x6000 has bit 11 clear and lands here; it is the StrImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrImmediate instruction)
	{
		// Value 104 on the high byte means bits 15..11 equal 01101.
		if ((data [offset + 1] & 248) == 104) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LdrImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrImmediate);
		return false;
	}

	/// <summary>
	/// Rt in bits 2..0.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x6862 gives Rt 2.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Eight bits 10..3, as in the other 16-bit immediate loads.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x6862 gives 0xC, since 0x6862 & 0x7F8 is 0x60.
			return (this.raw & 2040u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFF807 clears bits 10..3 only.
			this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x6800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the eight-bit value from bits 10..3.
		return System.String.Format("ldr r{0}, {1}", this.Rt, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrImmediate>(2, this, ThumbEncodings.LdrImmediate.LdrImmediateCache.Encoder ?? (ThumbEncodings.LdrImmediate.LdrImmediateCache.Encoder = new System.Func<ThumbEncodings.LdrImmediate, byte[], int, int>(ThumbEncodings.LdrImmediate.LdrImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrImmediate.LdrImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static LdrImmediateCache()
		{
			ThumbEncodings.LdrImmediate.LdrImmediateCache.Instance = new ThumbEncodings.LdrImmediate.LdrImmediateCache();
		}

		public LdrImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit PC-relative LDR. Here Rt names the imm8 bits and Register names the destination.
/// </summary>
public struct LdrLiteral
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x4800.
				encoded = this.raw & 4294903807u | 18432u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 18432u) {
				// Example: 0x4000 has bit 11 clear and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRpci: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrLiteral instruction)
	{
		// Value 72 on the high byte means bits 15..11 equal 01001.
		if ((data [offset + 1] & 248) == 72) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LdrLiteral { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrLiteral);
		return false;
	}

	/// <summary>
	/// Bits 7..0, the encoded word offset.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x4B05 gives 5.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Destination register in bits 10..8.
	/// </summary>
	public uint Register
	{
		get
		{
			// Example: halfword 0x4B05 gives register 3.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// The register comes first, then the offset bits.
		return System.String.Format("ldr r{0}, {1}", this.Register, this.Rt);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrLiteral>(2, this, ThumbEncodings.LdrLiteral.LdrLiteralCache.Encoder ?? (ThumbEncodings.LdrLiteral.LdrLiteralCache.Encoder = new System.Func<ThumbEncodings.LdrLiteral, byte[], int, int>(ThumbEncodings.LdrLiteral.LdrLiteralCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrLiteralCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrLiteral.LdrLiteralCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrLiteral, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static LdrLiteralCache()
		{
			ThumbEncodings.LdrLiteral.LdrLiteralCache.Instance = new ThumbEncodings.LdrLiteral.LdrLiteralCache();
		}
	
		public LdrLiteralCache()
		{
		}
	
		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrLiteral instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit LDR with a register offset. In this struct Size is the checked encoded halfword, Value is
/// bits 2..0, and Length is the byte count.
/// </summary>
public struct LdrRegister
{
    /// <summary>
    /// Set only through the Size setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// The byte count that Emit writes and ToInstruction passes; Size is taken by the checked
    /// halfword property below.
    /// </summary>
    public const int Length = 2;

	/// <summary>
	/// Same role as Value in the other structs: it forces the opcode when unassigned and checks the
	/// pattern on set.
	/// </summary>
	public uint Size {
		// Reads the same way as the other structs' Value getters.
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 8..0 (0xFFFF01FF) and forces 0x5800.
				encoded = this.raw & 4294902271u | 22528u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			// Mask 0xFE00 checks bits 15..9 against 0x5800.
			if ((value & 65024u) != 22528u) {
				// Example: 0x5A00 has bit 9 set and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRr: 0x{0:X8}", value));
			}
			// Bits 8..0 and anything above bit 15 pass unchecked.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrRegister instruction)
	{
		// Mask 254 on the high byte ignores bit 8 of the halfword; value 88 means bits 15..9 equal
		// 0101100.
		if ((data [offset + 1] & 254) == 88) {
			// The decoded halfword is assigned through Size.
			instruction = new ThumbEncodings.LdrRegister { Size = data[offset] | (uint)data[offset + 1] << 8 };
			// The test covers the Size setter's mask, so the assignment above is accepted.
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrRegister);
		return false;
	}

	/// <summary>
	/// Bits 2..0.
	/// </summary>
	public uint Value
	{
		get
		{
			// Example: halfword 0x5851 gives 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Six bits 8..3.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x5851 gives 0xA, since 0x5851 & 0x1F8 is 0x50.
			return (this.raw & 504u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFFE07 clears bits 8..3; value bits above 5 are dropped.
			this.raw = (this.raw & 4294966791u | (value & 63u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Emit reads the encoded halfword from Size.
		uint encoded = this.Size;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2, equal to Length.
		return 2;
	}

	public override string ToString()
	{
		// Prints bits 2..0 with an r prefix, then the six-bit value from bits 8..3.
		return System.String.Format("ldr r{0}, {1}", this.Value, this.Rm);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrRegister>(2, this, ThumbEncodings.LdrRegister.LdrRegisterCache.Encoder ?? (ThumbEncodings.LdrRegister.LdrRegisterCache.Encoder = new System.Func<ThumbEncodings.LdrRegister, byte[], int, int>(ThumbEncodings.LdrRegister.LdrRegisterCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrRegisterCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrRegister.LdrRegisterCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrRegister, byte[], int, int> Encoder;
		
		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static LdrRegisterCache()
		{
			ThumbEncodings.LdrRegister.LdrRegisterCache.Instance = new ThumbEncodings.LdrRegister.LdrRegisterCache();
		}

		public LdrRegisterCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrRegister instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// LDR relative to SP.
/// </summary>
public struct LdrSpImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x9800.
				encoded = this.raw & 4294903807u | 38912u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 38912u) {
				// Example: 0x9000 has bit 11 clear and lands here; it is the StrSpImmediate
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tLDRspi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LdrSpImmediate instruction)
	{
		// Value 152 on the high byte means bits 15..11 equal 10011.
		if ((data [offset + 1] & 248) == 152) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LdrSpImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LdrSpImmediate);
		return false;
	}

	/// <summary>
	/// imm8 as encoded, not multiplied by 4.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0x9A02 gives 2.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rt in bits 10..8.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x9A02 gives Rt 2.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x9800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the encoded immediate.
		return System.String.Format("ldr r{0}, {1}", this.Rt, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LdrSpImmediate>(2, this, ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache.Encoder ?? (ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache.Encoder = new System.Func<ThumbEncodings.LdrSpImmediate, byte[], int, int>(ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LdrSpImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LdrSpImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static LdrSpImmediateCache()
		{
			ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache.Instance = new ThumbEncodings.LdrSpImmediate.LdrSpImmediateCache();
		}

		public LdrSpImmediateCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LdrSpImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// LSL by an immediate. The opcode bits are all zero.
/// </summary>
public struct LslImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// The OR adds nothing because the opcode value is zero. A default struct encodes
				// as 0x0000.
				encoded = this.raw & 4294903807u | 0u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			// Bits 15..11 must all be zero.
			if ((value & 63488u) != 0u) {
				// Example: 0x0800 has bit 11 set and lands here; it is the LsrImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tLSLri: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LslImmediate instruction)
	{
		// A zero top five bits also covers MovsRegister's pattern, so the same halfword can decode
		// as either type.
		if ((data [offset + 1] & 248) == 0) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LslImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x0000.
		instruction = default(ThumbEncodings.LslImmediate);
		return false;
	}

	/// <summary>
	/// Rd in bits 2..0.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x0091 gives Rd 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rm in bits 5..3.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x0091 gives Rm 2.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	/// <summary>
	/// Shift amount in bits 10..6, from 0 to 31.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x0091 gives shift 2.
			return (this.raw & 1984u) >> 6;
		}
		set
		{
			// Keep mask 0xFFFFF83F clears bits 10..6; value 33 stores 1.
			this.raw = (this.raw & 4294965311u | (value & 31u) << 6);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// On an unassigned struct this keeps bits 10..0 of raw and forces nothing else.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints both registers and the shift amount.
		return System.String.Format("lsl r{0}, r{1}, {2}", this.Rd, this.Rm, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LslImmediate>(2, this, ThumbEncodings.LslImmediate.LslImmediateCache.Encoder ?? (ThumbEncodings.LslImmediate.LslImmediateCache.Encoder = new System.Func<ThumbEncodings.LslImmediate, byte[], int, int>(ThumbEncodings.LslImmediate.LslImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LslImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LslImmediate.LslImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LslImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static LslImmediateCache()
		{
			ThumbEncodings.LslImmediate.LslImmediateCache.Instance = new ThumbEncodings.LslImmediate.LslImmediateCache();
		}

		public LslImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LslImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// LSR by an immediate, with opcode 00001.
/// </summary>
public struct LsrImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x0800.
				encoded = this.raw & 4294903807u | 2048u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 2048u) {
				// Example: 0x0000 has bit 11 clear and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tLSRri: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.LsrImmediate instruction)
	{
		// Value 8 on the high byte means bits 15..11 equal 00001.
		if ((data [offset + 1] & 248) == 8) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.LsrImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.LsrImmediate);
		return false;
	}

	/// <summary>
	/// Rd in bits 2..0.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x0899 gives Rd 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rm in bits 5..3.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x0899 gives Rm 3.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	/// <summary>
	/// Shift amount in bits 10..6.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x0899 gives shift 2.
			return (this.raw & 1984u) >> 6;
		}
		set
		{
			// Only bits 10..6 change; values above 31 are cut to five bits.
			this.raw = (this.raw & 4294965311u | (value & 31u) << 6);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x0800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints both registers and the shift amount.
		return System.String.Format("lsr r{0}, r{1}, {2}", this.Rd, this.Rm, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.LsrImmediate>(2, this, ThumbEncodings.LsrImmediate.LsrImmediateCache.Encoder ?? (ThumbEncodings.LsrImmediate.LsrImmediateCache.Encoder = new System.Func<ThumbEncodings.LsrImmediate, byte[], int, int>(ThumbEncodings.LsrImmediate.LsrImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class LsrImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.LsrImmediate.LsrImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.LsrImmediate, byte[], int, int> Encoder;
		
		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static LsrImmediateCache()
		{
			ThumbEncodings.LsrImmediate.LsrImmediateCache.Instance = new ThumbEncodings.LsrImmediate.LsrImmediateCache();
		}

		public LsrImmediateCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.LsrImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// MOVS between low registers, with the whole top ten bits zero.
/// </summary>
public struct MovsRegister
{
	/// <summary>
	/// Set only through the Value setter.
	/// </summary>
	bool hasValue;
	/// <summary>
	/// Only bits 15..0 are emitted.
	/// </summary>
	uint raw;
	/// <summary>
	/// Two bytes.
	/// </summary>
	public const int Size = 2;

    /// <summary>
    /// Checked halfword property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps only bits 5..0.
                encoded = this.raw & 4294901823u | 0u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            // Bits 15..6 must all be zero.
            if((value & 65472u) != 0u)
            {
                // Example: 0x0040 has bit 6 set and lands here.
                throw new System.Exception(System.String.Format("Invalid value for tMOVSr: 0x{0:X8}", value));
            }
            // The mask 0xFFC0 leaves bits 5..0 free for the two registers.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs two bytes from offset.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.MovsRegister instruction)
    {
        // Byte 1 must be zero and byte 0 bits 7..6 must be zero.
        if((data[offset] & 192) == 0 && (data[offset + 1] & 255) == 0)
        {
            // Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
            instruction = new ThumbEncodings.MovsRegister
            {
                Value = data[offset] | (uint)data[offset + 1] << 8
            };
            // True always comes with hasValue set.
            return true;
        }
        // A failed decode yields a default struct, which would emit 0x0000.
        instruction = default(ThumbEncodings.MovsRegister);
        return false;
    }
    public uint Rd
    {
        get
        {
            // Example: halfword 0x0011 gives Rd 1.
            return this.raw & 7u;
        }
        set
        {
            // Only bits 2..0 change.
            this.raw = (this.raw & 4294967288u | (value & 7u));
        }
    }
    public uint Rm
    {
        get
        {
            // Example: halfword 0x0011 gives Rm 2.
            return (this.raw & 56u) >> 3;
        }
        set
        {
            // Only bits 5..3 change.
            this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // On an unassigned struct only bits 5..0 of raw reach the result.
        uint encoded = this.Value;
        // Low byte first.
        buffer[offset] = (byte)encoded;
        buffer[offset + 1] = (byte)(encoded >> 8);
        // Always 2.
        return 2;
    }
    public override string ToString()
    {
        // Prints both registers with an r prefix.
        return System.String.Format("movs r{0}, r{1}", this.Rd, this.Rm);
    }
    /// <summary>
    /// Wraps a copy with length 2 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.MovsRegister>(2, this, ThumbEncodings.MovsRegister.MovsRegisterCache.Encoder ?? (ThumbEncodings.MovsRegister.MovsRegisterCache.Encoder = new System.Func<ThumbEncodings.MovsRegister, byte[], int, int>(ThumbEncodings.MovsRegister.MovsRegisterCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class MovsRegisterCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.MovsRegister.MovsRegisterCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.MovsRegister, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are used.
        /// </summary>
        static MovsRegisterCache()
        {
            ThumbEncodings.MovsRegister.MovsRegisterCache.Instance = new ThumbEncodings.MovsRegister.MovsRegisterCache();
        }
        public MovsRegisterCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.MovsRegister instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// MOV with an 8-bit immediate.
/// </summary>
public struct MovImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x2000.
				encoded = this.raw & 4294903807u | 8192u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 8192u) {
				// Example: 0x2800 has bit 11 set and lands here; it is the CompareImmediate
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tMOVi8: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.MovImmediate instruction)
	{
		// Value 32 on the high byte means bits 15..11 equal 00100.
		if ((data [offset + 1] & 248) == 32) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.MovImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.MovImmediate);
		return false;
	}

	/// <summary>
	/// imm8 in bits 7..0.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0x2107 gives 7.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rd in bits 10..8.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x2107 gives Rd 1.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x2000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rd with an r prefix and the immediate as a number.
		return System.String.Format("mov r{0}, {1}", this.Rd, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.MovImmediate>(2, this, ThumbEncodings.MovImmediate.MovImmediateCache.Encoder ?? (ThumbEncodings.MovImmediate.MovImmediateCache.Encoder = new System.Func<ThumbEncodings.MovImmediate, byte[], int, int>(ThumbEncodings.MovImmediate.MovImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class MovImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.MovImmediate.MovImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.MovImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static MovImmediateCache()
		{
			ThumbEncodings.MovImmediate.MovImmediateCache.Instance = new ThumbEncodings.MovImmediate.MovImmediateCache();
		}

		public MovImmediateCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.MovImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// MOV between any two registers; the destination is split across two fields.
/// </summary>
public struct MovRegister
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps the low byte (0xFFFF00FF) and forces 0x4600.
				encoded = this.raw & 4294902015u | 17920u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65280u) != 17920u) {
				// Example: 0x4700 has a different high byte and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tMOVr: 0x{0:X8}", value));
			}
			// The mask 0xFF00 leaves the whole low byte free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.MovRegister instruction)
	{
		// The high byte is 0x46; the low byte is entirely operand bits.
		if ((data [offset + 1] & 255) == 70) {
			// Low byte from byte 0; any low byte is accepted by the setter.
			instruction = new ThumbEncodings.MovRegister { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x4600.
		instruction = default(ThumbEncodings.MovRegister);
		return false;
	}

	/// <summary>
	/// Rd bit 3 is stored at raw bit 7 and bits 2..0 at raw bits 2..0. Example: r9 is stored as
	/// 0x81.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x4681 gives 1 | 8 = 9.
			return this.raw & 7u | (this.raw & 128u) >> 4;
		}
		set
		{
			// Writing clears raw bits 7 and 2..0 and then places both parts.
			this.raw = (this.raw & 4294967160u | (value & 7u) | (value & 8u) << 4);
		}
	}

	/// <summary>
	/// Rm in bits 6..3, covering all sixteen registers.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x4668 gives Rm 13.
			return (this.raw & 120u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFFF87 clears bits 6..3 only, so both Rd parts stay.
			this.raw = (this.raw & 4294967175u | (value & 15u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4600 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints both four-bit registers with an r prefix.
		return System.String.Format("mov r{0}, r{1}", this.Rd, this.Rm);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.MovRegister>(2, this, ThumbEncodings.MovRegister.MovRegisterCache.Encoder ?? (ThumbEncodings.MovRegister.MovRegisterCache.Encoder = new System.Func<ThumbEncodings.MovRegister, byte[], int, int>(ThumbEncodings.MovRegister.MovRegisterCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class MovRegisterCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.MovRegister.MovRegisterCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.MovRegister, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static MovRegisterCache()
		{
			ThumbEncodings.MovRegister.MovRegisterCache.Instance = new ThumbEncodings.MovRegister.MovRegisterCache();
		}

		public MovRegisterCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.MovRegister instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit MUL; the destination is also the second source.
/// </summary>
public struct Multiply2
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 5..0 and forces 0x4340.
				encoded = this.raw & 4294901823u | 17216u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65472u) != 17216u) {
				// Example: 0x4300 has bits 7..6 equal to 00 and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tMUL: 0x{0:X8}", value));
			}
			// The mask 0xFFC0 leaves bits 5..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.Multiply2 instruction)
	{
		// Byte 0 bits 7..6 must be 01 and byte 1 must be 0x43.
		if ((data [offset] & 192) == 64 && (data [offset + 1] & 255) == 67) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.Multiply2 { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.Multiply2);
		return false;
	}

	/// <summary>
	/// Rdn in bits 2..0.
	/// </summary>
	public uint Rdn
	{
		get
		{
			// Example: halfword 0x4351 gives Rdn 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rm in bits 5..3.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x4351 gives Rm 2.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4340 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// The last operand is printed as the literal text $Rm.
		return System.String.Format("mul r{0}, r{1}, $Rm", this.Rdn, this.Rm);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.Multiply2>(2, this, ThumbEncodings.Multiply2.MultiplyCache.Encoder ?? (ThumbEncodings.Multiply2.MultiplyCache.Encoder = new System.Func<ThumbEncodings.Multiply2, byte[], int, int>(ThumbEncodings.Multiply2.MultiplyCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class MultiplyCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.Multiply2.MultiplyCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.Multiply2, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static MultiplyCache()
		{
			ThumbEncodings.Multiply2.MultiplyCache.Instance = new ThumbEncodings.Multiply2.MultiplyCache();
		}

		public MultiplyCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.Multiply2 instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit STRB with an immediate offset.
/// </summary>
public struct StrbImmediate
{
	/// <summary>
	/// Set only through the Value setter.
	/// </summary>
	bool hasValue;
	/// <summary>
	/// Only bits 15..0 are emitted.
	/// </summary>
	uint raw;
	/// <summary>
	/// Two bytes.
	/// </summary>
	public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x7000.
				encoded = this.raw & 4294903807u | 28672u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 28672u) {
				// Example: 0x7800 has bit 11 set and lands here; it is the LdrbImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tSTRBi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.StrbImmediate instruction)
	{
		// Value 112 on the high byte means bits 15..11 equal 01110.
		if ((data [offset + 1] & 248) == 112) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.StrbImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.StrbImmediate);
		return false;
	}

	/// <summary>
	/// Rt in bits 2..0.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x7022 gives Rt 2.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Eight bits 10..3, as in the load forms.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x7022 gives 4, since 0x7022 & 0x7F8 is 0x20.
			return (this.raw & 2040u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFF807 clears bits 10..3 only.
			this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x7000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the eight-bit value from bits 10..3.
		return System.String.Format("strb r{0}, {1}", this.Rt, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.StrbImmediate>(2, this, ThumbEncodings.StrbImmediate.StrbImmediateCache.Encoder ?? (ThumbEncodings.StrbImmediate.StrbImmediateCache.Encoder = new System.Func<ThumbEncodings.StrbImmediate, byte[], int, int>(ThumbEncodings.StrbImmediate.StrbImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class StrbImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.StrbImmediate.StrbImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.StrbImmediate, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static StrbImmediateCache()
		{
			ThumbEncodings.StrbImmediate.StrbImmediateCache.Instance = new ThumbEncodings.StrbImmediate.StrbImmediateCache();
		}

		public StrbImmediateCache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.StrbImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit STRH with an immediate offset.
/// </summary>
public struct StrhImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x8000.
				encoded = this.raw & 4294903807u | 32768u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 32768u) {
				// Example: 0x8800 has bit 11 set and lands here; it is the LdrhImmediate pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tSTRHi: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.StrhImmediate instruction)
	{
		// Value 128 on the high byte means bits 15..11 equal 10000.
		if ((data [offset + 1] & 248) == 128) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.StrhImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.StrhImmediate);
		return false;
	}

	/// <summary>
	/// Rt in bits 2..0.
	/// </summary>
	public uint Rt
	{
		get
		{
			// Example: halfword 0x8045 gives Rt 5.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Eight bits 10..3.
	/// </summary>
	public uint Imm5
	{
		get
		{
			// Example: halfword 0x8045 gives 8, since 0x8045 & 0x7F8 is 0x40.
			return (this.raw & 2040u) >> 3;
		}
		set
		{
			// Keep mask 0xFFFFF807 clears bits 10..3 only.
			this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x8000 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rt and the eight-bit value from bits 10..3.
		return System.String.Format("strh r{0}, {1}", this.Rt, this.Imm5);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.StrhImmediate>(2, this, ThumbEncodings.StrhImmediate.StrhImmediateCache.Encoder ?? (ThumbEncodings.StrhImmediate.StrhImmediateCache.Encoder = new System.Func<ThumbEncodings.StrhImmediate, byte[], int, int>(ThumbEncodings.StrhImmediate.StrhImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class StrhImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.StrhImmediate.StrhImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.StrhImmediate, byte[], int, int> Encoder;
		
		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static StrhImmediateCache()
		{
			ThumbEncodings.StrhImmediate.StrhImmediateCache.Instance = new ThumbEncodings.StrhImmediate.StrhImmediateCache();
		}

		public StrhImmediateCache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.StrhImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit STR with an immediate offset.
/// </summary>
public struct StrImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;
    
    /// <summary>
    /// Checked halfword property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bits 10..0 and forces 0x6000.
                encoded = this.raw & 4294903807u | 24576u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 63488u) != 24576u)
            {
                // Example: 0x6800 has bit 11 set and lands here; it is the LdrImmediate pattern.
                throw new System.Exception(System.String.Format("Invalid value for tSTRi: 0x{0:X8}", value));
            }
            // The mask 0xF800 leaves bits 10..0 free.
            this.raw = value;
            // From now on the getter returns raw unchanged.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs two bytes from offset.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.StrImmediate instruction)
    {
        // Value 96 on the high byte means bits 15..11 equal 01100.
        if((data[offset + 1] & 248) == 96)
        {
            // Low byte from byte 0; the setter accepts any halfword that passed the test.
            instruction = new ThumbEncodings.StrImmediate
            {
                Value = data[offset] | (uint)data[offset + 1] << 8
            };
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.StrImmediate);
        return false;
    }
    /// <summary>
    /// Rt in bits 2..0.
    /// </summary>
    public uint Rt
    {
        get
        {
            // Example: halfword 0x6063 gives Rt 3.
            return this.raw & 7u;
        }
        set
        {
            // Only bits 2..0 change.
            this.raw = (this.raw & 4294967288u | (value & 7u));
        }
    }
    /// <summary>
    /// Eight bits 10..3.
    /// </summary>
    public uint Imm5
    {
        get
        {
            // Example: halfword 0x6063 gives 0xC, since 0x6063 & 0x7F8 is 0x60.
            return (this.raw & 2040u) >> 3;
        }
        set
        {
            // Keep mask 0xFFFFF807 clears bits 10..3 only.
            this.raw = (this.raw & 4294965255u | (value & 255u) << 3);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces 0x6000 on an unassigned struct.
        uint encoded = this.Value;
        // Low byte first.
        buffer[offset] = (byte)encoded;
        buffer[offset + 1] = (byte)(encoded >> 8);
        // Always 2.
        return 2;
    }
    public override string ToString()
    {
        // Prints Rt and the eight-bit value from bits 10..3.
        return System.String.Format("str r{0}, {1}", this.Rt, this.Imm5);
    }
    /// <summary>
    /// Wraps a copy with length 2 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.StrImmediate>(2, this, ThumbEncodings.StrImmediate.StrImmediateCache.Encoder ?? (ThumbEncodings.StrImmediate.StrImmediateCache.Encoder = new System.Func<ThumbEncodings.StrImmediate, byte[], int, int>(ThumbEncodings.StrImmediate.StrImmediateCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class StrImmediateCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.StrImmediate.StrImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.StrImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Runs before the holder's statics are used.
        /// </summary>
        static StrImmediateCache()
        {
            ThumbEncodings.StrImmediate.StrImmediateCache.Instance = new ThumbEncodings.StrImmediate.StrImmediateCache();
        }
        public StrImmediateCache()
        {
        }
        /// <summary>
        /// Forwards the passed copy to Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.StrImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// STR relative to SP.
/// </summary>
public struct StrSpImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;
    
    /// <summary>
    /// Checked halfword property that Emit reads.
    /// </summary>
    public uint Value
    {
        get
        {
            uint encoded;
            if(!this.hasValue)
            {
                // Keeps bits 10..0 and forces 0x9000.
                encoded = this.raw & 4294903807u | 36864u;
            }
            else
            {
                // Returned as stored once assigned.
                encoded = this.raw;
            }
            return encoded;
        }
        set
        {
            if((value & 63488u) != 36864u)
            {
                // Example: 0x9800 has bit 11 set and lands here; it is the LdrSpImmediate pattern.
                throw new System.Exception(System.String.Format("Invalid value for tSTRspi: 0x{0:X8}", value));
            }
            // The mask 0xF800 leaves bits 10..0 free.
            this.raw = value;
            // The getter returns raw from here on.
            this.hasValue = true;
        }
    }
    /// <summary>
    /// Needs two bytes from offset.
    /// </summary>
    public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.StrSpImmediate instruction)
    {
        // Value 144 on the high byte means bits 15..11 equal 10010.
        if((data[offset + 1] & 248) == 144)
        {
            // Low byte from byte 0; the setter accepts any halfword that passed the test.
            instruction = new ThumbEncodings.StrSpImmediate
            {
                Value = data[offset] | (uint)data[offset + 1] << 8
            };
            return true;
        }
        // A failed decode yields a default struct.
        instruction = default(ThumbEncodings.StrSpImmediate);
        return false;
    }
    /// <summary>
    /// imm8 as encoded.
    /// </summary>
    public uint Imm8
    {
        get
        {
            // Example: halfword 0x9103 gives 3.
            return this.raw & 255u;
        }
        set
        {
            // Only bits 7..0 change.
            this.raw = (this.raw & 4294967040u | (value & 255u));
        }
    }
    /// <summary>
    /// Rt in bits 10..8.
    /// </summary>
    public uint Rt
    {
        get
        {
            // Example: halfword 0x9103 gives Rt 1.
            return (this.raw & 1792u) >> 8;
        }
        set
        {
            // Only bits 10..8 change.
            this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
        }
    }
    public int Emit(byte[] buffer, int offset)
    {
        // Reading Value forces 0x9000 on an unassigned struct.
        uint encoded = this.Value;
        // Low byte first.
        buffer[offset] = (byte)encoded;
        buffer[offset + 1] = (byte)(encoded >> 8);
        // Always 2.
        return 2;
    }
    public override string ToString()
    {
        // Prints Rt and the encoded immediate.
        return System.String.Format("str r{0}, {1}", this.Rt, this.Imm8);
    }
    /// <summary>
    /// Wraps a copy with length 2 and the cached delegate.
    /// </summary>
    public IEncodable ToInstruction()
    {
        return new EncodedInstruction<ThumbEncodings.StrSpImmediate>(2, this, ThumbEncodings.StrSpImmediate.StrSpImmediateCache.Encoder ?? (ThumbEncodings.StrSpImmediate.StrSpImmediateCache.Encoder = new System.Func<ThumbEncodings.StrSpImmediate, byte[], int, int>(ThumbEncodings.StrSpImmediate.StrSpImmediateCache.Instance.Invoke)));
    }
    /// <summary>
    /// Holder for the shared forwarding instance.
    /// </summary>
    [System.Serializable]
    sealed class StrSpImmediateCache
    {
        /// <summary>
        /// Created in the static constructor.
        /// </summary>
        public static readonly ThumbEncodings.StrSpImmediate.StrSpImmediateCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.StrSpImmediate, byte[], int, int> Encoder;
        /// <summary>
        /// Sets Instance before first use.
        /// </summary>
        static StrSpImmediateCache()
        {
            ThumbEncodings.StrSpImmediate.StrSpImmediateCache.Instance = new ThumbEncodings.StrSpImmediate.StrSpImmediateCache();
        }
        public StrSpImmediateCache()
        {
        }
        /// <summary>
        /// Writes the passed copy via Emit.
        /// </summary>
        internal int Invoke(ThumbEncodings.StrSpImmediate instruction, byte[] buffer, int offset)
        {
            return instruction.Emit(buffer, offset);
        }
    }
}
/// <summary>
/// 16-bit SUB with a 3-bit immediate; bit 9 is set, unlike ADD.
/// </summary>
public struct SubImmediate3
{
	/// <summary>
	/// Set only through the Value setter.
	/// </summary>
	bool hasValue;
	/// <summary>
	/// Only bits 15..0 are emitted.
	/// </summary>
	uint raw;
	/// <summary>
	/// Two bytes.
	/// </summary>
	public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 8..0 and forces 0x1E00.
				encoded = this.raw & 4294902271u | 7680u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65024u) != 7680u) {
				// Example: 0x1C00 has bit 9 clear and lands here; it is the AddImmediate3 pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tSUBi3: 0x{0:X8}", value));
			}
			// The mask 0xFE00 leaves bits 8..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.SubImmediate3 instruction)
	{
		// Mask 254 leaves bit 8 free for imm3.
		if ((data [offset + 1] & 254) == 30) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.SubImmediate3 { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.SubImmediate3);
		return false;
	}

	/// <summary>
	/// Rd in bits 2..0.
	/// </summary>
	public uint Rd
	{
		get
		{
			// Example: halfword 0x1E51 gives Rd 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rn in bits 5..3.
	/// </summary>
	public uint Rn
	{
		get
		{
			// Example: halfword 0x1E51 gives Rn 2.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	/// <summary>
	/// imm3 in bits 8..6.
	/// </summary>
	public uint Imm3
	{
		get
		{
			// Example: halfword 0x1E51 gives imm3 1.
			return (this.raw & 448u) >> 6;
		}
		set
		{
			// Only bits 8..6 change; values above 7 are cut to three bits.
			this.raw = (this.raw & 4294966847u | (value & 7u) << 6);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x1E00 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rd and Rn with an r prefix and the immediate as a number.
		return System.String.Format("sub r{0}, r{1}, {2}", this.Rd, this.Rn, this.Imm3);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.SubImmediate3>(2, this, ThumbEncodings.SubImmediate3.SubImmediate3Cache.Encoder ?? (ThumbEncodings.SubImmediate3.SubImmediate3Cache.Encoder = new System.Func<ThumbEncodings.SubImmediate3, byte[], int, int>(ThumbEncodings.SubImmediate3.SubImmediate3Cache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class SubImmediate3Cache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.SubImmediate3.SubImmediate3Cache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.SubImmediate3, byte[], int, int> Encoder;

		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static SubImmediate3Cache()
		{
			ThumbEncodings.SubImmediate3.SubImmediate3Cache.Instance = new ThumbEncodings.SubImmediate3.SubImmediate3Cache();
		}

		public SubImmediate3Cache()
		{
		}

		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.SubImmediate3 instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// SUB with an 8-bit immediate.
/// </summary>
public struct SubImmediate8
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 10..0 and forces 0x3800.
				encoded = this.raw & 4294903807u | 14336u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 63488u) != 14336u) {
				// Example: 0x3000 has bit 11 clear and lands here; it is the AddImmediate8
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tSUBi8: 0x{0:X8}", value));
			}
			// The mask 0xF800 leaves bits 10..0 free.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.SubImmediate8 instruction)
	{
		// Value 56 on the high byte means bits 15..11 equal 00111.
		if ((data [offset + 1] & 248) == 56) {
			// Low byte from byte 0; the setter accepts any halfword that passed the test.
			instruction = new ThumbEncodings.SubImmediate8 { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct.
		instruction = default(ThumbEncodings.SubImmediate8);
		return false;
	}

	/// <summary>
	/// imm8 in bits 7..0.
	/// </summary>
	public uint Imm8
	{
		get
		{
			// Example: halfword 0x3A10 gives 0x10.
			return this.raw & 255u;
		}
		set
		{
			// Only bits 7..0 change.
			this.raw = (this.raw & 4294967040u | (value & 255u));
		}
	}

	/// <summary>
	/// Rdn in bits 10..8.
	/// </summary>
	public uint Rdn
	{
		get
		{
			// Example: halfword 0x3A10 gives Rdn 2.
			return (this.raw & 1792u) >> 8;
		}
		set
		{
			// Only bits 10..8 change.
			this.raw = (this.raw & 4294965503u | (value & 7u) << 8);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x3800 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints Rdn with an r prefix and the immediate as a number.
		return System.String.Format("sub r{0}, {1}", this.Rdn, this.Imm8);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.SubImmediate8>(2, this, ThumbEncodings.SubImmediate8.SubImmediate8Cache.Encoder ?? (ThumbEncodings.SubImmediate8.SubImmediate8Cache.Encoder = new System.Func<ThumbEncodings.SubImmediate8, byte[], int, int>(ThumbEncodings.SubImmediate8.SubImmediate8Cache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class SubImmediate8Cache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.SubImmediate8.SubImmediate8Cache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.SubImmediate8, byte[], int, int> Encoder;

		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static SubImmediate8Cache()
		{
			ThumbEncodings.SubImmediate8.SubImmediate8Cache.Instance = new ThumbEncodings.SubImmediate8.SubImmediate8Cache();
		}

		public SubImmediate8Cache()
		{
		}

		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.SubImmediate8 instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// SUB SP, SP, #imm7, with bit 7 set.
/// </summary>
public struct SubSpImmediate
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Bit 7 is forced on by the opcode value.
				encoded = this.raw & 4294901887u | 45184u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65408u) != 45184u) {
				// Example: 0xB004 has bit 7 clear and lands here; it is the AddSpImmediate
				// pattern.
				throw new System.Exception (System.String.Format ("Invalid value for tSUBspi: 0x{0:X8}", value));
			}
			// The mask 0xFF80 leaves bits 6..0 free.
			this.raw = value;
			// From now on the getter returns raw unchanged.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.SubSpImmediate instruction)
	{
		// Byte 0 bit 7 must be set.
		if ((data [offset] & 128) == 128 && (data [offset + 1] & 255) == 176) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.SubSpImmediate { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0xB080.
		instruction = default(ThumbEncodings.SubSpImmediate);
		return false;
	}

	/// <summary>
	/// imm7 as encoded.
	/// </summary>
	public uint Imm7
	{
		get
		{
			// Example: halfword 0xB084 gives 4.
			return this.raw & 127u;
		}
		set
		{
			// Keep mask 0xFFFFFF80 clears bits 6..0, so bit 7 keeps whatever raw had.
			this.raw = (this.raw & 4294967168u | (value & 127u));
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0xB080 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints the literal text $Rdn followed by the encoded immediate.
		return System.String.Format("sub $Rdn, {0}", this.Imm7);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.SubSpImmediate>(2, this, ThumbEncodings.SubSpImmediate.SubSpImmediateCache.Encoder ?? (ThumbEncodings.SubSpImmediate.SubSpImmediateCache.Encoder = new System.Func<ThumbEncodings.SubSpImmediate, byte[], int, int>(ThumbEncodings.SubSpImmediate.SubSpImmediateCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class SubSpImmediateCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.SubSpImmediate.SubSpImmediateCache Instance;
        /// <summary>
        /// Null until the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.SubSpImmediate, byte[], int, int> Encoder;
		
		/// <summary>
		/// Runs before the holder's statics are used.
		/// </summary>
		static SubSpImmediateCache()
		{
			ThumbEncodings.SubSpImmediate.SubSpImmediateCache.Instance = new ThumbEncodings.SubSpImmediate.SubSpImmediateCache();
		}
		
		public SubSpImmediateCache()
		{
		}
		
		/// <summary>
		/// Forwards the passed copy to Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.SubSpImmediate instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}
/// <summary>
/// 16-bit TST between low registers.
/// </summary>
public struct Test
{
    /// <summary>
    /// Set only through the Value setter.
    /// </summary>
    bool hasValue;
    /// <summary>
    /// Only bits 15..0 are emitted.
    /// </summary>
    uint raw;
    /// <summary>
    /// Two bytes.
    /// </summary>
    public const int Size = 2;

	/// <summary>
	/// Checked halfword property that Emit reads.
	/// </summary>
	public uint Value {
		get {
			uint encoded;
			if (!this.hasValue) {
				// Keeps bits 5..0 and forces 0x4200.
				encoded = this.raw & 4294901823u | 16896u;
			} else {
				// Returned as stored once assigned.
				encoded = this.raw;
			}
			return encoded;
		}
		set {
			if ((value & 65472u) != 16896u) {
				// Example: 0x4240 has bit 6 set and lands here.
				throw new System.Exception (System.String.Format ("Invalid value for tTST: 0x{0:X8}", value));
			}
			// The mask 0xFFC0 leaves bits 5..0 free for the two registers.
			this.raw = value;
			// The getter returns raw from here on.
			this.hasValue = true;
		}
	}

	/// <summary>
	/// Needs two bytes from offset.
	/// </summary>
	public static bool TryDecode(byte[] data, int offset, out ThumbEncodings.Test instruction)
	{
		// Byte 0 bits 7..6 must be 00 and the high byte 0x42.
		if ((data [offset] & 192) == 0 && (data [offset + 1] & 255) == 66) {
			// Low byte from byte 0; the tests cover the setter's mask, so it accepts the halfword.
			instruction = new ThumbEncodings.Test { Value = data[offset] | (uint)data[offset + 1] << 8 };
			return true;
		}
		// A failed decode yields a default struct, which would emit 0x4200.
		instruction = default(ThumbEncodings.Test);
		return false;
	}

	/// <summary>
	/// Rn in bits 2..0.
	/// </summary>
	public uint Rn
	{
		get
		{
			// Example: halfword 0x4219 gives Rn 1.
			return this.raw & 7u;
		}
		set
		{
			// Only bits 2..0 change.
			this.raw = (this.raw & 4294967288u | (value & 7u));
		}
	}

	/// <summary>
	/// Rm in bits 5..3.
	/// </summary>
	public uint Rm
	{
		get
		{
			// Example: halfword 0x4219 gives Rm 3.
			return (this.raw & 56u) >> 3;
		}
		set
		{
			// Only bits 5..3 change.
			this.raw = (this.raw & 4294967239u | (value & 7u) << 3);
		}
	}

	public int Emit(byte[] buffer, int offset)
	{
		// Reading Value forces 0x4200 on an unassigned struct.
		uint encoded = this.Value;
		// Low byte first.
		buffer[offset] = (byte)encoded;
		buffer[offset + 1] = (byte)(encoded >> 8);
		// Always 2.
		return 2;
	}

	public override string ToString()
	{
		// Prints both registers with an r prefix.
		return System.String.Format("tst r{0}, r{1}", this.Rn, this.Rm);
	}

	/// <summary>
	/// Wraps a copy with length 2 and the cached delegate.
	/// </summary>
	public IEncodable ToInstruction()
	{
		return new EncodedInstruction<ThumbEncodings.Test>(2, this, ThumbEncodings.Test.TestCache.Encoder ?? (ThumbEncodings.Test.TestCache.Encoder = new System.Func<ThumbEncodings.Test, byte[], int, int>(ThumbEncodings.Test.TestCache.Instance.Invoke)));
	}

	/// <summary>
	/// Holder for the shared forwarding instance.
	/// </summary>
	[System.Serializable]
	sealed class TestCache
	{
		/// <summary>
		/// Created in the static constructor.
		/// </summary>
		public static readonly ThumbEncodings.Test.TestCache Instance;
        /// <summary>
        /// Filled on the first ToInstruction call.
        /// </summary>
        public static System.Func<ThumbEncodings.Test, byte[], int, int> Encoder;
		
		/// <summary>
		/// Sets Instance before first use.
		/// </summary>
		static TestCache()
		{
			ThumbEncodings.Test.TestCache.Instance = new ThumbEncodings.Test.TestCache();
		}
		
		public TestCache()
		{
		}
		
		/// <summary>
		/// Writes the passed copy via Emit.
		/// </summary>
		internal int Invoke(ThumbEncodings.Test instruction, byte[] buffer, int offset)
		{
			return instruction.Emit(buffer, offset);
		}
	}
}

}
