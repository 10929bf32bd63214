/*
 * Reads a Python unicode string object out of the debugged process through the expression
 * evaluator and shows it as a quoted string value, with one child per character. ReadText picks a
 * memory layout using the parent probe's Python 3 test and, on the Python 3 path, the object's
 * ready, compact and ascii state flags. It then reads length times character size bytes and
 * decodes them, caching the result after the first call. CreateFilteredExpression, GetStringValue
 * and GetDecodedText all go through that cache. StringChildProvider lists an "[actual members]"
 * entry first, followed by the characters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VisualGDBExpressions;

class PyUnicodeObjectExpression : PointerObjectExpression, IStringExpression
{
	string m_Value;
	/// <summary>
	/// Set before decoding starts, so a failed read is never retried and later calls return
	/// whatever m_Value holds, possibly null.
	/// </summary>
	bool m_ValueLoaded;
	/// <summary>
	/// Holds the element size of the non-Python-3 str buffer, queried once through sizeof and
	/// defaulting to 4 when the evaluator gives no integral result.
	/// </summary>
	int? m_StrCharSize;
	readonly ExpressionContext2.PythonVersionProbe m_Parent;

	public PyUnicodeObjectExpression(IExpressionEvaluator2 evaluator, ulong address, ExpressionContext2.PythonVersionProbe parent ) : base(evaluator, address, "PyUnicodeObject")
	{
		m_Parent = parent;
	}

	public string ReadText()
	{
		if (!m_ValueLoaded)
		{
			m_ValueLoaded = true;
			bool isWideString = false;
			ExpressionValue.Integral len;
			ulong dataPtr;
			int charSize;

			if (m_Parent.IsPython3(m_Address, m_Evaluator))
			{
				var readyObj = m_Evaluator.EvaluateExpression(string.Format("((PyUnicodeObject *)0x{0:x})->_base._base.state.ready", m_Address), "int") as ExpressionValue.Integral;
				// A ready flag of zero or one that cannot be read sends the object down the wstr
				// branch.
				if (readyObj != null && readyObj.Value != 0)
				{
					len = m_Evaluator.EvaluateExpression(string.Format("((PyUnicodeObject *)0x{0:x})->_base._base.length", m_Address), "int") as ExpressionValue.Integral;
					var compactObj = m_Evaluator.EvaluateExpression(string.Format("((PyUnicodeObject *)0x{0:x})->_base._base.state.compact", m_Address), "int") as ExpressionValue.Integral;
					var asciiObj = m_Evaluator.EvaluateExpression(string.Format("((PyUnicodeObject *)0x{0:x})->_base._base.state.ascii", m_Address), "int") as ExpressionValue.Integral;

					// A compact or ascii flag that cannot be read counts as set. Compact ASCII
					// text starts right after _base._base, compact non-ASCII text starts right
					// after the larger _base, and non-compact text is reached through data.any.
					if ((compactObj?.Value ?? 1) != 0)
					{
						if ((asciiObj?.Value ?? 1) != 0)
							dataPtr = (m_Evaluator.EvaluateExpression(string.Format("(void *)(&((PyUnicodeObject *)0x{0:x})->_base._base + 1)", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 0;
						else
							dataPtr = (m_Evaluator.EvaluateExpression(string.Format("(void *)(&((PyUnicodeObject *)0x{0:x})->_base + 1)", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 0;
					}
					else
						dataPtr = (m_Evaluator.EvaluateExpression(string.Format("(void *)((PyUnicodeObject *)0x{0:x})->data.any", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 0;

					// kind serves directly as bytes per character, so kind 2 with length 5 reads
					// 10 bytes and decodes them as UTF-16. An unreadable kind gives 0, which skips
					// decoding.
					charSize = (int)((m_Evaluator.EvaluateExpression(string.Format("((PyUnicodeObject *)0x{0:x})->_base._base.state.kind", m_Address), "int") as ExpressionValue.Integral)?.Value ?? 0);
				}
				else
				{
					isWideString = true;
					dataPtr = (m_Evaluator.EvaluateExpression(string.Format("(void *)((PyUnicodeObject *)0x{0:x})->_base._base.wstr", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 0;
					len = m_Evaluator.EvaluateExpression(string.Format("(void *)((PyUnicodeObject *)0x{0:x})->_base.wstr_length", m_Address), "int") as ExpressionValue.Integral;
					// Treated as 2 bytes per unit, so len * 2 bytes are read from wstr, e.g. a
					// wstr_length of 5 reads 10 bytes.
					charSize = 2;
				}
			}
			else
			{
				dataPtr = (m_Evaluator.EvaluateExpression(string.Format("(void *)((PyUnicodeObject *)0x{0:x})->str", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 0;
				len = m_Evaluator.EvaluateExpression(string.Format("(void *)((PyUnicodeObject *)0x{0:x})->length", m_Address), "int") as ExpressionValue.Integral;
				if (!m_StrCharSize.HasValue)
					m_StrCharSize = (int)((m_Evaluator.EvaluateExpression(string.Format("sizeof(*((PyUnicodeObject *)0x{0:x})->str)", m_Address), "void *") as ExpressionValue.Integral)?.Value ?? 4);
				charSize = m_StrCharSize.Value;
				// Two-byte str buffers decode as UTF-16 through isWideString, and other sizes pick
				// their encoding by charSize below.
				isWideString = charSize == 2;
			}

			// A null data pointer, an unreadable length or a zero size leaves m_Value null.
			if (dataPtr != 0 && len != null && charSize != 0)
			{
				// For example, length 3 with charSize 4 reads 12 bytes and decodes them as UTF-32.
				// A size other than 1, 2 or 4 reads the memory but leaves m_Value null.
				var data = m_Evaluator.ReadMemory(dataPtr, (int)len.Value * charSize);
				if (isWideString)
					m_Value = Encoding.Unicode.GetString(data);
				else if (charSize == 1)
					m_Value = Encoding.ASCII.GetString(data);
				else if (charSize == 2)
					m_Value = Encoding.Unicode.GetString(data);
				else if (charSize == 4)
					m_Value = Encoding.UTF32.GetString(data);
			}
		}

		return m_Value;
	}

	public IExpressionChildProvider CreateChildProvider()
	{
		return new StringChildProvider(this);
	}

	public override IExpression CreateFilteredExpression(IExpression srcExpression, ExpressionContext2 context)
	{
		var value = ReadText();
		if (value == null)
			return null;

		// Double quotes inside the text are backslash-escaped for display, while the raw string
		// value is built from the unescaped text.
		var result = CreateSyntheticExpression(srcExpression, new ExpressionValue.Custom("\"" + value.Replace("\"", "\\\"") + "\""), CreateChildProvider());
		if (result != null)
			result.RawStringValueOverride = KeyValueSplitter.MakeRawString(value);
		return result;
	}

	public override ExpressionValue GetStringValue()
	{
		var value = ReadText();
		if (value == null)
			return null;

		return new ExpressionValue.Custom("\"" + value.Replace("\"", "\\\"") + "\"");
	}

	public string GetDecodedText()
	{
		return ReadText();
	}

	private class StringChildProvider : IExpressionChildProvider
	{
		string m_Value;
		PyUnicodeObjectExpression m_Parent;
		public StringChildProvider(PyUnicodeObjectExpression parent)
		{
			m_Parent = parent;
		}

		public bool ChildrenAvailable
		{
			get { return true; }
		}

		void EnsureValueLoaded()
		{
			if (m_Value == null)
				m_Value = m_Parent.ReadText();
		}

		public ExpressionChildRange QueryChildren(int startingIndex, int maxCount)
		{
			// Characters appear only once m_Value is loaded, which QueryChildrenCount does. For
			// "abc" with startingIndex 2 and maxCount 3, the result holds 'b' and 'c', and index 4
			// adds nothing, so fewer than maxCount children can come back.
			ExpressionChildRange result = new ExpressionChildRange{ Children = new List<IExpression>() };
			result.FirstChildIndex = startingIndex;
			for (int i = 0; i < maxCount; i++)
			{
				// Character entries are indexed from i + startingIndex, the absolute child index.
				if (i + startingIndex == 0)
					result.Children.Add(new StaticExpressionFilter(m_Parent.GetActualFilter()) { ShortNameOverride = "[actual members]" });
				else if (m_Value != null && i + startingIndex <= m_Value.Length)
					result.Children.Add(new CharacterChild(i + startingIndex - 1, m_Value[i + startingIndex - 1]));
			}
			return result;
		}


		public int QueryChildrenCount(out ExpressionChildRange childrenFromZero)
		{
			EnsureValueLoaded();
			childrenFromZero = null;
			// The count is the number of characters plus the actual-members entry, so "abc" gives
			// 4 and a null text gives 1.
			return (m_Value?.Length ?? 0) + 1;
		}

		/// <summary>
		/// A read-only leaf that shows one character as a single-quoted literal, named by its
		/// zero-based position. It has no children, and its TrySetValue always fails.
		/// </summary>
		class CharacterChild : IExpression
		{
			int index;
			char value;
			public CharacterChild(int index, char value)
			{
				this.index = index;
				this.value = value;
			}

			public AccessType AccessType
			{
				get { return AccessType.Called; }
			}

			public IExpressionChildProvider Children
			{
				get { return null; }
			}

			public DataOrCode DataOrCode
			{
				get { return DataOrCode.Neither; }
			}

			public string FullNameForEvaluator
			{
				get { return null; }
			}

			public bool HasRawStringValue => false;

			public bool IsArray
			{
				get { return false; }
			}

			public bool IsCharacterArray
			{
				get { return false; }
			}

			public bool IsPointer
			{
				get { return false; }
			}

			public string ShortName
			{
				get { return "[" + index.ToString() + "]"; }
			}

			public int Size
			{
				get { return 1; }
			}

			public string Type
			{
				get { return "wchar_t"; }
			}

			public ExpressionValue Value
			{
				get { return new ExpressionValue.Custom("'" + this.value.ToString() + "'"); }
			}

			public string GetRawStringValue(ExpressionValue value)
			{
				return null;
			}

			public string TryGetFullName()
			{
				return null;
			}

			public bool TrySetValue(string value, out string error)
			{
				error = "Not supported";
				return false;
			}
		}
	}

}
