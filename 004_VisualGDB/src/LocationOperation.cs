public abstract partial class LocationOperation {
    public partial class TraceRegisterOperation : LocationOperation.OperationBase {
        /// <summary>
        /// The ints are stored as uint, so a negative argument such as -1 is kept as 4294967295.
        /// </summary>
        public TraceRegisterOperation(int value1, int value2, int value3, int value4) {
            this.value1 = (uint)value1;
            this.value2 = (uint)value2;
            this.value3 = (uint)value3;
            this.value4 = (uint)value4;
        }
        internal override void Write(IOperationWriter writer) {
            // Tag 10 goes first, then the four values in field order, which is the same order Read
            // takes them in.
            writer.e(10);
            writer.l(this.value1);
            writer.l(this.value2);
            writer.l(this.value3);
            writer.l(this.value4);
        }
        internal static LocationOperation.TraceRegisterOperation Read(ref OperationReader reader) {
            int value1 = reader.e();
            int value2 = reader.e();
            int value3 = reader.e();
            int value4 = reader.e();
            return new LocationOperation.TraceRegisterOperation(value1, value2, value3, value4);
        }
        public override string ToString() {
            // value4 is left out and the others appear as value2, value3, value1. For example,
            // values 1, 2, 3, 4 give "<traceReg2>x3x1".
            return string.Format("<traceReg{0}>x{1}x{2}", (object)this.value2, (object)this.value3, (object)this.value1);
        }
        public override LocationOperation.OperationKind Kind {
            get {
                return LocationOperation.OperationKind.a;
            }
        }
        internal override LocationExpression BuildLocation(uint address, AddressContext context) {
            return new LocationExpression.TraceLocation(address, context, this.value1, this.value2, this.value3, this.value4);
        }
        internal override LocationExpression CreateSimpleLocation() {
            return new LocationExpression.ValueLocation(LocationExpression.ValueLocation.a.c);
        }
    }
    public partial class ConstantOperation : LocationOperation.OperationBase {
        public ConstantOperation(ulong value, bool alternate = false) {
            this.value = value;
            this.alternate = alternate;
        }
        internal override void Write(IOperationWriter writer) {
            // The alternate flag is carried only by the tag, 14 instead of 5, with the same
            // operand after it. Read receives the flag from its caller rather than reading it.
            if (this.alternate) {
                writer.e(14);
            } else {
                writer.e(5);
            }
            writer.k(this.value);
        }
        internal static LocationOperation.ConstantOperation Read(bool alternate, ref OperationReader reader) {
            return new LocationOperation.ConstantOperation(reader.o(), alternate);
        }
        public override string ToString() {
            // The value is padded to at least eight lowercase hex digits. For example, 255 gives
            // "0x000000ff", and wider values print more digits.
            return string.Format("0x{0:x8}", (object)this.value);
        }
        public override LocationOperation.OperationKind Kind {
            get {
                // Kind follows the alternate flag, giving OperationKind.c when it is false and d
                // when it is true.
                if (!this.alternate) {
                    return LocationOperation.OperationKind.c;
                }
                return LocationOperation.OperationKind.d;
            }
        }
        internal override LocationExpression BuildLocation(uint address, AddressContext context) {
            return new LocationExpression.ConstantLocation(this.value, context, this.alternate);
        }
    }
    public partial class SmallConstantOperation : LocationOperation.OperationBase {
        public SmallConstantOperation(int value) {
            this.value = value;
        }
        public override string ToString() {
            return string.Format("#{0}", (object)this.value);
        }
        internal override void Write(IOperationWriter writer) {
            writer.e(6);
            // The value is cast to byte, so only its low eight bits are written. For example, 300
            // is written as 44.
            writer.e((byte)this.value);
        }
        internal static LocationOperation.SmallConstantOperation Read(ref OperationReader reader) {
            return new LocationOperation.SmallConstantOperation(reader.p());
        }
        public override LocationOperation.OperationKind Kind {
            get {
                return LocationOperation.OperationKind.d;
            }
        }
        internal override LocationExpression BuildLocation(uint address, AddressContext context) {
            return new LocationExpression.SmallConstantLocation(this.value);
        }
    }
    public partial class ContextOffsetOperation : LocationOperation.OperationBase {
        public ContextOffsetOperation(int offset, int extraOffset) {
            this.offset = offset;
            this.extraOffset = extraOffset;
        }
        public override string ToString() {
            // The extra part is printed only when it is nonzero. For example, (8, 4) gives
            // "context+8 + 4" and (8, 0) gives "context+8".
            if (this.extraOffset != 0) {
                return string.Format("context+{0} + {1}", (object)this.offset, (object)this.extraOffset);
            }
            return string.Format("context+{0}", (object)this.offset);
        }
        internal override void Write(IOperationWriter writer) {
            // A nonzero extraOffset selects tag 12 with two operands. Zero selects tag 7 with only
            // the offset, so a zero extra offset is never written.
            if (this.extraOffset != 0) {
                writer.e(12);
                writer.b(this.offset);
                writer.b(this.extraOffset);
                return;
            }
            writer.e(7);
            writer.b(this.offset);
        }
        /// <summary>
        /// hasExtraOffset comes from the caller and decides whether a second value is read. Without
        /// it, extraOffset is 0, matching the tag 7 form that Write emits.
        /// </summary>
        internal static LocationOperation.ContextOffsetOperation Read(bool hasExtraOffset, ref OperationReader reader) {
            int offset = reader.e();
            if (hasExtraOffset) {
                return new LocationOperation.ContextOffsetOperation(offset, reader.e());
            }
            return new LocationOperation.ContextOffsetOperation(offset, 0);
        }
        public override LocationOperation.OperationKind Kind {
            get {
                return LocationOperation.OperationKind.d;
            }
        }
        internal override LocationExpression BuildLocation(uint address, AddressContext context) {
            return new LocationExpression.ContextLocation(this.offset, this.extraOffset);
        }
    }
    public partial class ContextDereferenceOperation : LocationOperation.OperationBase {
        public ContextDereferenceOperation(int offset, int addend, bool alternate) {
            this.offset = offset;
            this.addend = addend;
            this.alternate = alternate;
        }
        public override string ToString() {
            // alternate is not shown, so both forms print alike. For example, offset 8 and addend
            // 4 give "*(context+8) + 4".
            return string.Format("*(context+{0}) + {1}", (object)this.offset, (object)this.addend);
        }
        internal override void Write(IOperationWriter writer) {
            // The alternate flag picks tag 13 over tag 8. Both forms then write offset and addend
            // in the order Read takes them.
            if (this.alternate) {
                writer.e(13);
            } else {
                writer.e(8);
            }
            writer.b(this.offset);
            writer.b(this.addend);
        }
        internal static LocationOperation.ContextDereferenceOperation Read(bool alternate, ref OperationReader reader) {
            int offset = reader.e();
            int addend = reader.e();
            return new LocationOperation.ContextDereferenceOperation(offset, addend, alternate);
        }
        public override LocationOperation.OperationKind Kind {
            get {
                // Kind uses the same split as ConstantOperation: OperationKind.c when alternate is
                // false, d when it is true.
                if (!this.alternate) {
                    return LocationOperation.OperationKind.c;
                }
                return LocationOperation.OperationKind.d;
            }
        }
        internal override LocationExpression BuildLocation(uint address, AddressContext context) {
            return new LocationExpression.DereferenceLocation(this.offset, this.addend, context, this.alternate);
        }
    }
}
