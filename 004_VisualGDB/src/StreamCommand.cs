/*
 * Defines one small command type per kind of stream operation, each nested under the abstract
 * StreamCommand base. Each command takes its operands in its constructor, mostly into readonly
 * fields, and renders them through ToString as a compact call-like text. Repeat scopes are
 * described by a RepeatInfo, which BeginRepeat and EndRepeat hold by reference. CommentOp carries
 * free text that is written out line by line instead of through ToString.
 */
using System;

public abstract class StreamCommand
{
    public class BeginStretch2 : StreamCommand
    {
        public readonly rf4.h Source;
        /// <summary>
        /// Calls Source.e on every call, so nothing is cached and the result follows the current
        /// state of Source.
        /// </summary>
        public uint Evaluate() { return Source.e(); }

        public BeginStretch2(rf4.h source) { Source = source; }

        public override string ToString() { return string.Format("BeginStretch({0})", Source); }
    }

    public class Advance2 : StreamCommand
    {
        /// <summary>
        /// Amount and Divisor are kept separately and never divided here, and ToString prints the
        /// Unit first, then Amount, then Divisor after a slash.
        /// </summary>
        public readonly uint Amount;
        public readonly uint Divisor;

        public readonly AdvanceUnit Unit;

        public Advance2(uint amount, uint divisor, AdvanceUnit unit) {
            Amount = amount; Divisor = divisor; Unit = unit;
        }

        public override string ToString() {
            return string.Format("Advance({0}, {1}, /{2})", Unit, Amount, Divisor);
        }
    }

    public class StoreBytes : StreamCommand
    {
        public readonly uint Bytes;

        public StoreBytes(uint bytes) { Bytes = bytes; }

        public override string ToString() { return string.Format("StoreBytes.{0}()", Bytes); }
    }

    public class LoadConst2 : StreamCommand
    {
        /// <summary>
        /// Unlike Value, Kind is not readonly, so it can be changed after construction; it defaults
        /// to Constant.
        /// </summary>
        public OperandKind Kind;
        public readonly ulong Value;

        public LoadConst2(ulong value, OperandKind kind = OperandKind.Constant) {
            Kind = kind; Value = value;
        }

        public override string ToString() {
            // Values above 1024 print as hex padded to eight digits, so 4096 shows as 0x00001000,
            // while 1024 itself prints as 1024.
            return (Value > 1024) ? $"LoadConst({Kind}, 0x{Value:x8})" : $"LoadConst({Kind}, {Value})";
        }
    }

    public class LoadReg : StreamCommand
    {
        public readonly int Value;
        public readonly OperandKind Kind;
        /// <summary>
        /// RegisterIndex is mutable and becomes part of the printed name, so index 3 with kind
        /// Register and value 5 prints LoadReg3(Register, 5).
        /// </summary>
        public uint RegisterIndex;
        public LoadReg(int value, uint registerIndex, OperandKind kind) {
            Value = value; RegisterIndex = registerIndex; Kind = kind;
        }

        public override string ToString() { return string.Format("LoadReg{0}({1}, {2})", RegisterIndex, Kind, Value); }
    }

    public class LoadSpecial2 : StreamCommand
    {
        public readonly uint Offset;

        /// <summary>
        /// The position is scaled by four, so position 2 stores Offset 8, and ToString prints the
        /// scaled offset, not the position.
        /// </summary>
        internal LoadSpecial2(ew3.b position) { Offset = (uint)position * 4; }

        public override string ToString() { return string.Format("LoadSpecial({0})", Offset); }
    }

    public class AddConst2 : StreamCommand
    {
        public readonly OperandKind Register;
        public readonly int Constant;

        public AddConst2(OperandKind register, int constant) {
            Register = register;Constant = constant;}

        public override string ToString() { return string.Format("AddConst({0}, {1})", Register, Constant); }
    }

    public class LoadFromBase : StreamCommand
    {
        public OperandKind Source;
        public readonly uint Offset;
        public readonly uint Width;

        public LoadFromBase(OperandKind source, uint offset, uint width) {
            Width = width; Source = source;
            Offset = offset;
        }

        public override string ToString() { return string.Format("LoadFromBase.{0}({1}, {2})", Width, Source, Offset); }
    }

    public class ConditionalBlock : StreamCommand
    {
        public enum BlockCondition { Always, IfSet, IfClear }

        public readonly BlockCondition Condition;
        public readonly t43 Body;

        public ConditionalBlock(BlockCondition condition, t43 body) { Condition = condition; Body = body; }

        public override string ToString() { return string.Format("ConditionalBlock.{0}({1})", Condition, Body); }
    }

    public class PushPop : StreamCommand
    {
        public readonly bool IsPush;
        public readonly ce4 State;
        public readonly StackKind Mode;

        public PushPop(StackKind mode, bool isPush, ce4 state) { Mode = mode; IsPush = isPush; State = state; }

        /// <summary>
        /// ToString appends the obsolete marker in exactly the cases where this property is true.
        /// </summary>
        public bool IsObsolete { get { return !State.h; } }

        public override string ToString() { return ((IsPush) ? "Push" : "Pop") + string.Format("({0}, {1}) ", Mode, State?.c) + ((State.h) ? "" : "[obsolete]"); }
    }

    public class BeginRepeat : StreamCommand
    {
        /// <summary>
        /// RepeatInfo is a class, so an EndRepeat built from the same instance sees the same
        /// Payload, Context and labels.
        /// </summary>
        public readonly RepeatInfo Region;

        public BeginRepeat(RepeatInfo region) { Region = region; }

        public override string ToString() { return string.Format("BeginRepeatScope({0})", Region); }
    }

    public class EndRepeat : StreamCommand
    {
        public readonly RepeatInfo Region;
        public EndRepeat(RepeatInfo region) { Region = region;}

        public override string ToString() { return string.Format("EndRepeatScope({0})", Region); }
    }

    public class StoreString2 : StreamCommand
    {
        public readonly uint Address;
        public readonly int Length;

        public StoreString2(ChainNode.StringNode prototype) { Address = prototype.d; Length = prototype.hji; }

        public override string ToString() { return string.Format("StoreString({0}, {1})", Address, Length); }
    }

    public class RawCommand : StreamCommand
    {
        public readonly ChainNode.c Data;

        public RawCommand(ChainNode.c data) { Data = data; }

        public override string ToString() { return Data.ToString(); }
    }

    public class RepeatInfo
    {
        public readonly uint ItemSize;
        /// <summary>
        /// The uint offset is cast to int, so in an unchecked context values above int.MaxValue
        /// become negative.
        /// </summary>
        public readonly int Offset;

        private object payload;
        private object context;

        public RepeatInfo(uint itemSize, uint offset) {
            ItemSize = itemSize; Offset = (int)offset;
        }

        public object Payload { get { return payload; } set { payload = value; } }
        public object Context { get { return context; } set { context = value; } }

        public LabelReference Begin { get; set; }
        public LabelReference End { get; set; }

        /// <summary>
        /// The base returns 0, and RangedRepeat does not override it, so its size always reads as
        /// 0.
        /// </summary>
        public virtual int TotalBytes { get { return 0; } }
    }

    public class StridedRepeat : RepeatInfo
    {
        public readonly int Count;
        /// <summary>
        /// For example, ItemSize 8 and Count 3 give 24, computed in int after casting ItemSize.
        /// </summary>
        public override int TotalBytes { get { return (int)ItemSize * Count; } }

        /// <summary>
        /// Maps the node's a, b and c fields onto item size, offset and count in that order.
        /// </summary>
        public StridedRepeat(ChainNode.RepeatNode prototype) : this(prototype.a, prototype.b, prototype.c) { }

        protected StridedRepeat(uint itemSize, uint offset, int count) : base(itemSize, offset) {
            Count = count;
        }

        /// <summary>
        /// With Offset 16, Count 3 and ItemSize 8 this prints "16 + 3x8 bytes".
        /// </summary>
        public override string ToString() { return string.Format("{0} + {1}x{2} bytes", Offset, Count, ItemSize); }
    }

    public class RangedRepeat : RepeatInfo
    {
        public readonly ChainNode.n Source;
        /// <summary>
        /// Uses f as the item size and e as the offset, and keeps the node itself for later use.
        /// </summary>
        public RangedRepeat(ChainNode.n source) : base(source.f, source.e) { Source = source; }
    }

    public class StoreStack : StreamCommand
    {
        public uint Slot;

        public StoreStack(uint slot) { Slot = slot; }

        public override string ToString() { return string.Format("StoreIntoStack(#{0})", Slot); }
    }

    public class CommentOp : StreamCommand
    {
        private IndentedStringWriter Comment;

        public CommentOp(IndentedStringWriter comment) { Comment = comment; }

        public void WriteTo(IndentedStringWriter writer)
        {
            // An empty trim array trims whitespace, so trailing blank lines are dropped first, and
            // splitting on the newline alone leaves any carriage return for the per-line trim to
            // remove; a null writer makes each write a no-op.
            foreach (string line in Comment.ToString().TrimEnd(new char[] { }).Split(new char[] {'\n'}))
                writer?.WriteLine(line.TrimEnd(new char[] { }));
        }

        /// <summary>
        /// Returns only a placeholder, because the text itself is emitted through WriteTo.
        /// </summary>
        public override string ToString() { return "<comment>"; }
    }

    public enum AdvanceUnit { Bytes = 0, Words = 1 }

    public enum StackKind { Default = 0, Alternate = 1 }

    /// <summary>
    /// Constant is the value LoadConst2 uses when no kind is passed.
    /// </summary>
    public enum OperandKind { Constant = 0, Register = 1 }
}
