public partial class ValueNodes {
    public abstract partial class ValueBase {
        public partial class DoubleValue : ValueNodes.ValueBase.NumericBase {
            /// <summary>
            /// Number returns value unchanged. Text uses the parameterless ToString, which follows
            /// the current culture, so 1.5 can print as "1,5".
            /// </summary>
            public override double Number {
                get {
                    return this.value;
                }
            }
            public override string Text {
                get {
                    return this.value.ToString();
                }
            }
            public DoubleValue() {
            }
        }
        public partial class RealValue : ValueNodes.ValueBase.NumericBase {
            /// <summary>
            /// RealValue mirrors DoubleValue: Number returns value and Text uses value's
            /// culture-dependent parameterless ToString.
            /// </summary>
            public override double Number {
                get {
                    return this.value;
                }
            }
            public override string Text {
                get {
                    return this.value.ToString();
                }
            }
            public RealValue() {
            }
        }
    }
}
