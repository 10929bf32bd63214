/*
 * Checks Thumb instruction encodings against bytes produced by the ARM GNU binutils, which must be
 * on PATH. Each test instance gets its own temporary folder, made in the constructor and deleted
 * in Dispose. Assemble writes one instruction to a source file there and extracts the raw .text
 * bytes. Check decodes those bytes, compares the listing text and emits them again byte for byte.
 * The last test links a short program at 0x08000000 and rebuilds its first 0x18 bytes with the
 * branch encoders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The Thumb instruction encodings that trace programs are built from, against instructions
/// assembled by the GNU assembler for ARM: decoding, the listing text and writing them back.
/// </summary>
public class ThumbEncodingTests : IDisposable
{
    /// <summary>
    /// Random name per instance; xUnit creates a new instance for each test, so tests do not share
    /// files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "thumb-" + Path.GetRandomFileName());

    public ThumbEncodingTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Standard error is drained before WaitForExit so a tool writing a lot of error text cannot
    /// block on a full pipe. That text is discarded, and only a nonzero exit code fails the test.
    /// </summary>
    void Run(string program, string args)
    {
        var process = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    byte[] Assemble(string instruction)
    {
        // The same file names are reused, so each call overwrites the previous instruction and its
        // outputs.
        File.WriteAllText(Path.Combine(dir, "insn.s"), ".syntax unified\n.thumb\n" + instruction + "\n");
        Run("arm-none-eabi-as", "-o insn.o insn.s");
        Run("arm-none-eabi-objcopy", "-O binary -j .text insn.o insn.bin");
        return File.ReadAllBytes(Path.Combine(dir, "insn.bin"));
    }

    /// <summary>
    /// Matches the static TryDecode methods, so they can be passed as method groups.
    /// </summary>
    delegate bool Decoder<T>(byte[] data, int offset, out T instruction);

    /// <summary>
    /// Decodes the assembled instruction, checks its listing text and that it is written back as
    /// the same bytes.
    /// </summary>
    T Check<T>(string instruction, Decoder<T> decode, Func<T, IEncodable> encode, string expectedText = null)
    {
        byte[] bytes = Assemble(instruction);
        Assert.True(decode(bytes, 0, out T decoded), instruction);
        IEncodable encodable = encode(decoded);
        // The listing text defaults to the source line; a caller passes expectedText where the two
        // differ.
        Assert.Equal(expectedText ?? instruction, encodable.ToString());
        var written = new byte[encodable.Size];
        // The buffer is sized from Size and Emit must report the assembled length, so both Size
        // and the count written must agree with the assembler.
        Assert.Equal(bytes.Length, encodable.Emit(written, 0));
        Assert.Equal(bytes, written);
        return decoded;
    }

    [Fact]
    public void LoadsAndStoresAreDecodedListedAndWrittenBack()
    {
        Check<ThumbEncodings.StrSpImmediate>("str r3, [sp, #8]", ThumbEncodings.StrSpImmediate.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.LdrSpImmediate>("ldr r5, [sp, #20]", ThumbEncodings.LdrSpImmediate.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.LdrImmediate>("ldr r3, [r1, #12]", ThumbEncodings.LdrImmediate.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.StrhImmediate>("strh r4, [r6, #2]", ThumbEncodings.StrhImmediate.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.LdrbImmediate>("ldrb r0, [r7, #3]", ThumbEncodings.LdrbImmediate.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.LdrLiteral>("ldr r1, [pc, #16]", ThumbEncodings.LdrLiteral.TryDecode, i => i.ToInstruction());
        Check<ThumbEncodings.MovRegister>("mov r8, r0", ThumbEncodings.MovRegister.TryDecode, i => i.ToInstruction());
    }

    [Fact]
    public void WideLiteralLoadKeepsTheDirectionOfItsOffset()
    {
        // The listing drops the pc base and the sign, so "[pc, #-8]" is listed as "ldr.w r3, 8".
        var load = Check<ThumbEncodings.WideLdrLiteral>("ldr.w r3, [pc, #-8]", ThumbEncodings.WideLdrLiteral.TryDecode, i => i.ToInstruction(), "ldr.w r3, 8");
        Assert.Equal(3u, load.Register);
        // The add bit (bit 12 of Offset) is clear for a negative offset.
        Assert.Equal(8u, load.Offset);
        // A register base makes this an ordinary load, which the literal encoding rejects.
        Assert.False(ThumbEncodings.WideLdrLiteral.TryDecode(Assemble("ldr.w r3, [r1, #12]"), 0, out _));
    }

    [Fact]
    public void EncodingsRefuseWordsOfOtherInstructions()
    {
        var store = new ThumbEncodings.StrSpImmediate();
        // Assigning a word of another instruction throws, with the encoding's name in the message.
        var ex = Assert.Throws<Exception>(() => store.Value = 0x9D05);
        Assert.Contains("tSTRspi", ex.Message);
    }

    [Fact]
    public void IfThenKeepsItsFirstConditionAboveItsMask()
    {
        // Only the first two bytes, the IT instruction itself, are decoded and compared.
        byte[] bytes = Assemble("ite ne\nmovne r0, r1\nmoveq r0, r2");
        Assert.True(ThumbEncodings.IfThen.TryDecode(bytes, 0, out var it));
        // NE is condition 1; the mask of "ite" after an odd condition is 0100.
        Assert.Equal(1u, it.Condition);
        Assert.Equal(4u, it.Mask);
        var written = new byte[2];
        new ThumbEncodings.IfThen { Condition = 1, Mask = 4 }.Emit(written, 0);
        Assert.Equal(new[] { bytes[0], bytes[1] }, written);
    }

    /// <summary>
    /// The branches and PC-relative loads of a trace program reach the addresses that the
    /// assembler and linker give for the same code placed at 0x08000000.
    /// </summary>
    [Fact]
    public void BranchesAndLiteralLoadsAreWrittenAsTheLinkerPlacesThem()
    {
        // Layout: bl takes 4 bytes at 0, b.n is at 4, beq.n at 6, ldr.n at 8, nop at 0xA, ldr.w at
        // 0xC, beq.w at 0x10, adr.n at 0x14 and nop at 0x16. lit is at 0x18, near at 0x1C, and
        // .org puts far at 0x1000.
        File.WriteAllText(Path.Combine(dir, "prog.s"), ".syntax unified\n.thumb\n.cpu cortex-m4\n.globl _start\n_start:\n" +
            " bl far\n b.n near\n beq.n near\n ldr.n r5, lit\n nop\n ldr.w pc, lit\n beq.w far\n adr.n r3, lit\n nop\n" +
            "lit: .word 0x12345678\nnear: nop\n.org 0x1000\nfar: nop\n");
        Run("arm-none-eabi-as", "-o prog.o prog.s");
        Run("arm-none-eabi-ld", "-Ttext=0x08000000 -o prog.elf prog.o");
        Run("arm-none-eabi-objcopy", "-O binary -j .text prog.elf prog.bin");
        byte[] expected = File.ReadAllBytes(Path.Combine(dir, "prog.bin"));

        // The offsets of these references repeat the label offsets of prog.s.
        var shard = new ShardVeneer(0x08000000, expected.Length);
        var far = new CodeReference(shard, 0x1000);
        var near = new CodeReference(shard, 0x1C);
        var lit = new CodeReference(shard, 0x18);
        byte[] written = new byte[0x18];
        int offset = 0;
        // Entries follow the source order. The argument is the destination register of the literal
        // load (r5) and of adr (r3), and a null encoder marks a nop copied from the linker's
        // bytes.
        foreach (var (encoder, target, argument) in new (IBranchEncoder, CodeReference, ulong)[]
        {
            (Relocations.BranchEncodings.BranchWithLink, far, 0),
            (Relocations.BranchEncodings.UnconditionalBranch, near, 0),
            ((IBranchEncoder)Relocations.BranchEncodings.BranchIfEqual, near, 0),
            (Relocations.BranchEncodings.LoadLiteral, lit, 5),
            (null, null, 0),
            (Relocations.BranchEncodings.JumpLiteral, lit, 0),
            (Relocations.BranchEncodings.WideBranchIfEqual, far, 0),
            (Relocations.BranchEncodings.AddressLiteral, lit, 3),
        })
        {
            if (encoder == null)
            {
                Array.Copy(expected, offset, written, offset, 2);
                offset += 2;
                continue;
            }
            var context = new EncodingContext(target, argument);
            // Example: b.n near sits at 0x08000004 and its PC reads 0x08000008, so the branch
            // spans 0x14 bytes to 0x0800001C.
            Assert.Equal(encoder.GetSize(context), encoder.Emit(context, written, 0x08000000, (uint)offset));
            offset += encoder.GetSize(context);
        }
        Array.Copy(expected, offset, written, offset, 2);
        // Compared as hex text so that a mismatch shows the differing bytes.
        Assert.Equal(BitConverter.ToString(expected, 0, 0x18), BitConverter.ToString(written));

        // From 0x08000006 the PC is 0x0800000A. The 0x12 bytes to near fit the narrow conditional
        // branch, while the 0xFF6 bytes to far do not.
        Assert.True(((IBranchRange)Relocations.BranchEncodings.BranchIfEqual).CanEncode(new BranchTarget(0x08000006, 0x0800001C)));
        Assert.False(((IBranchRange)Relocations.BranchEncodings.BranchIfEqual).CanEncode(new BranchTarget(0x08000006, 0x08001000)));
        // The narrow unconditional branch reaches about ±2 KB, and 0x08000004 to 0x08001000 is
        // farther than that, so Validate throws.
        Assert.Throws<Relocations.BranchOutOfRangeException>(() => Relocations.BranchEncodings.UnconditionalBranch.Validate(new UInt64Pair(0x08000004, 0x08001000)));
    }
}
