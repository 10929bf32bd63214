/// <summary>
/// Turns instruction objects into assembler-style text by testing the runtime type against a fixed
/// list of Thumb load and store encodings, in order, and building the matching string. Registers
/// print with an r prefix. Immediate-offset forms hand the bracketed operand to
/// EncodingHelpers.FormatMemoryOperand, while the pc and sp forms build their own bracket by
/// scaling the stored field by 4.
/// </summary>
public static class InstructionFormatter
{
    /// <summary>
    /// turn instruction into asm-looking text
    /// </summary>
    /// <param name="instruction"></param>
    /// <returns></returns>
    public static string Format (object instruction)
    {
            if (instruction is        ThumbEncodings.StrImmediate) { var o = (        ThumbEncodings.StrImmediate)instruction;
                    // The second argument is the access size in bytes: 4 for the str and ldr word
                    // forms, 2 for the halfword forms and 1 for the byte forms.
                    return $"str r{o.Rt}, {    EncodingHelpers.FormatMemoryOperand(o.Imm5, 4)}";
                }
                else if (instruction is   ThumbEncodings.StrhImmediate) { var o = (   ThumbEncodings.StrhImmediate)instruction;
                    return $"strh r{o.Rt}, {   EncodingHelpers.FormatMemoryOperand(o.Imm5, 2)}";
                }
                else if (instruction is    ThumbEncodings.StrbImmediate) { var o = (    ThumbEncodings.StrbImmediate)instruction;
                    return $"strb r{o.Rt}, {   EncodingHelpers.FormatMemoryOperand(o.Imm5, 1)}";
                }
                else if (instruction is    ThumbEncodings.LdrImmediate) { var o = (    ThumbEncodings.LdrImmediate)instruction;
                    return $"ldr r{o.Rt}, {    EncodingHelpers.FormatMemoryOperand(o.Imm5, 4)}";
                }
                else if (instruction is   ThumbEncodings.LdrhImmediate) { var o = (   ThumbEncodings.LdrhImmediate)instruction;
                    return $"ldrh r{o.Rt}, {   EncodingHelpers.FormatMemoryOperand(o.Imm5, 2)}";
                }
                else if (instruction is   ThumbEncodings.LdrbImmediate) { var o = (   ThumbEncodings.LdrbImmediate)instruction;
                    return $"ldrb r{o.Rt}, {   EncodingHelpers.FormatMemoryOperand(o.Imm5, 1)}";
                }
                else if (instruction is       ThumbEncodings.LdrLiteral) { var o = (       ThumbEncodings.LdrLiteral)instruction;
                    // The register printed comes from Register, and the pc offset is Rt multiplied
                    // by 4, so an Rt of 3 prints [pc, #12].
                    return $"ldr r{o.Register}, [pc, #{o.Rt * 4u}]";
                }
                else if (instruction is      ThumbEncodings.LdrSpImmediate) { var o = (      ThumbEncodings.LdrSpImmediate)instruction;
                    // The offset is Imm8 times 4, so an Imm8 of 5 prints [sp, #20].
                    return $"ldr r{o.Rt}, [sp, #{o.Imm8 * 4u}]";
                }
                else if (instruction is      ThumbEncodings.StrSpImmediate) { var o = (      ThumbEncodings.StrSpImmediate)instruction;
                    return $"str r{o.Rt}, [sp, #{o.Imm8 * 4u}]";
                }
            // Any other type falls back to its own ToString. A null argument fails every is test
            // and throws a NullReferenceException here.
            return instruction.ToString();
    }
}
