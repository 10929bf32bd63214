/*
 * Watches hardware registers during a debug session. A full-register node caches its last and
 * previous integral readings, tagged with the session serial they were read at, and refreshes them
 * at most once per serial. A sub-register node gets its bit field by reading through its parent
 * full-register node, so all fields of one register share a single read. Writes to a field are
 * done by reading the whole register, changing its bits and writing the whole register back.
 */
using System;
using System.ComponentModel;
using BSPEngine;
using VisualGDBExpressions;

public partial class RegisterExpression : ValueProviderBase
{
	private abstract partial class RegisterNode : NamedNodeBase
	{
		public partial class FullRegisterNode : RegisterNode
		{
			public override HardwareRegister Register
			{
				get { return m_reg; }
			}

			public HardwareRegisterSet RegisterSet
			{
				get { return m_regSet; }
			}

			public override int Width
			{
				get { return m_reg.SizeInBits; }
			}

			public override string DisplayName
			{
				get { return Register.Name; }
			}

			/// <summary>
			/// Refreshes only when the cached serial differs from the session's. The node is
			/// flagged as needing an update, then either read now or dropped from the monitor. If
			/// no read happened or it failed, the result depends on whether any value was ever
			/// read.
			/// </summary>
			public override AccessResult Evaluate(EvaluationContext attachedSession, bool keepUpdated, out ulong value)
			{
				if (m_lastSessionSerialNumber != attachedSession.Serial)
				{
					value = m_lastValue;
					m_updated = true;

					if (keepUpdated)
						TryUpdateValue(attachedSession);
					else
						m_monitor.RemoveWatch(this);

					if (m_lastSessionSerialNumber != attachedSession.Serial)
					{
						if (m_lastSessionSerialNumber == -1)
							return AccessResult.CanEvaluateButNoPreviousValue;
						else
							return AccessResult.ValueNotUpdated;
					}
				}

				// Reached either with a fresh read or with a cache that was already current for
				// this serial.
				value = m_lastValue;

				if (m_lastValue == m_prevValue)
					return AccessResult.ValueNotChanged;
				else
					return AccessResult.ValueChanged;
			}

			public bool TryUpdateValue(EvaluationContext context)
			{
				// Skips the read unless Evaluate flagged the node and it hasn't been read at this
				// serial, so repeated calls in one stop cost one read.
				if (!m_updated || m_lastSessionSerialNumber == context.Serial)
					return false;

				ulong value;
				if (!TryReadValue(context, out value))
					return false;

				m_prevValue = m_lastValue;
				m_lastValue = value;

				// A serial of -1 means nothing has been read yet, so previous is made equal to
				// last and the first reading reports ValueNotChanged rather than a change.
				if (m_lastSessionSerialNumber == -1)
					m_prevValue = m_lastValue;

				m_lastSessionSerialNumber = context.Serial;
				m_updated = false;

				return true;
			}

			public bool TryReadValue(EvaluationContext session, out ulong value)
			{
				// A null or non-integral result counts as a failed read, and value is set to 0.
				ExpressionValue.Integral result = session.GetValue(m_reg) as ExpressionValue.Integral;
				if (result == null)
				{
					value = 0;
					return false;
				}

				value = result.Value;
				return true;
			}

			public override bool TryWrite(EvaluationContext session, ulong value)
			{
				return session.SetValue(Register, value);
			}

			internal ulong PreviousValue
			{
				get { return m_prevValue; }
			}

			public override bool IsReadOnly
			{
				get { return Register.ReadOnly; }
			}
		}

		public partial class SubRegisterNode : RegisterNode
		{
			public partial class KnownValueLabel
			{
				public KnownValueLabel(HardwareSubRegister subReg, uint value)
				{
					Value = value;
					SubReg = subReg;
				}

				public override string ToString()
				{
					// Indexing KnownValues by Value is valid because labels are only built when
					// the array covers every value of the field.
					if (string.IsNullOrEmpty(SubReg.KnownValues[Value].Name))
						return BitFieldHelper.HexFormat(Value, 0, SubReg.SizeInBits);
					return string.Format("{0} ({1})", SubReg.KnownValues[Value].Name, BitFieldHelper.HexFormat(Value, 0, SubReg.SizeInBits));
				}
			}

			/// <summary>
			/// The full name is the parent's full name, a dot, then the field name.
			/// </summary>
			public SubRegisterNode(FullRegisterNode reg, HardwareSubRegister subReg)
				: base(subReg.Name, reg.FullName + "." + subReg.Name)
			{
				m_wholeRegWatch = reg;
				m_subReg = subReg;

				// For example, a 3-bit field gets labels only if KnownValues has exactly 1 << 3 =
				// 8 entries. Otherwise m_valuesWithNames stays unset.
				if (subReg.KnownValues != null && subReg.KnownValues.Length == 1 << subReg.SizeInBits)
				{
					m_valuesWithNames = new KnownValueLabel[subReg.KnownValues.Length];
					for (uint i = 0; i < subReg.KnownValues.Length; i++)
						m_valuesWithNames[i] = new KnownValueLabel(subReg, i);
				}
			}

			public override HardwareRegister Register
			{
				get { return m_wholeRegWatch.Register; }
			}

			public override int Width
			{
				get { return m_subReg.SizeInBits; }
			}

			public override AccessResult Evaluate(EvaluationContext attachedSession, bool keepUpdated, out ulong value)
			{
				AccessResult result = m_wholeRegWatch.Evaluate(attachedSession, keepUpdated, out value);
				value = BitFieldHelper.GetSubBits(value, m_subReg.FirstBit, m_subReg.SizeInBits);

				// The whole register may change while this field's bits stay the same, so the
				// field's slice of the previous value is compared too.
				if (result == AccessResult.ValueChanged && BitFieldHelper.GetSubBits(m_wholeRegWatch.PreviousValue, m_subReg.FirstBit, m_subReg.SizeInBits) == value)
					result = AccessResult.ValueNotChanged;

				return result;
			}

			public override bool TryWrite(EvaluationContext session, ulong value)
			{
				ulong oldValue;
				// Reads the register fresh from the session rather than from the cache, so the
				// other bits written back are current.
				if (!m_wholeRegWatch.TryReadValue(session, out oldValue))
					return false;

				ulong newValue = BitFieldHelper.SetSubBits(oldValue, m_subReg.FirstBit, m_subReg.SizeInBits, value);
				return m_wholeRegWatch.TryWrite(session, newValue);
			}

			public override bool IsReadOnly
			{
				// A field inherits write protection from its whole register.
				get { return m_wholeRegWatch.IsReadOnly; }
			}

			public override string DisplayName
			{
				get { return m_subReg.Name; }
			}
		}
	}
}
