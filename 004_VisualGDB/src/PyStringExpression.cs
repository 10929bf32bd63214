/*
 * Shows a PyStringObject in the debugger by building expressions from the object's address and
 * handing them to the evaluator. The string value, length and data address each come from a cast
 * expression over ob_sval or ob_size. ApplyFilter and ToDisplayString take the text suffix the
 * evaluator returns and decode it from Python literal form. The nested child provider lists one
 * "[actual members]" entry and then one entry per character, counting from a cached ob_size read.
 */
using System.Collections.Generic;
using VisualGDBExpressions;
using static VisualGDBExpressions.ExpressionValue;

internal class PyStringExpression : PointerObjectExpression, IStringExpression, IExpressionChildren
{
    public PyStringExpression(IExpressionEvaluator2 eval, ulong address) : base(eval, address, "PyStringObject")
    {
    }

    public Integral GetStringValue()
    {
        return evaluator.EvaluateExpression(string.Format("(char *)((PyStringObject *)0x{0:x})->ob_sval", this.address), "char *") as Integral;
    }

    public IExpressionChildProvider CreateChildProvider()
    {
        return new StringChildProvider(this);
    }

    public override IExpression ApplyFilter(IExpression parent, ExpressionContext2 context)
    {
        // A null value means no filter is produced. Otherwise the value's Suffix holds the
        // evaluator's text that follows the pointer.
        var strval = GetStringValue();
        if (strval == null)
            return null;

        var result = CreateGenericStringFilter(parent, strval, CreateChildProvider());
        if (result != null && strval.Suffix != null)
            result.RawStringValueOverride = KeyValueSplitter.FromPythonStringLiteral(strval.Suffix.Trim());
        return result;
    }

    IExpression CreateCharFilter(int index)
    {
        // Character i of ob_sval is addressed by index. The expression is created here, not
        // evaluated.
        return evaluator.CreateExpression(string.Format("((char *)((PyStringObject *)0x{0:x})->ob_sval)[{1}]", address, index), false);
    }

    public Integral GetLength()
    {
        return evaluator.EvaluateExpression(string.Format("((PyStringObject *)0x{0:x})->ob_size", this.address), "int") as Integral;
    }

    public Integral GetDataAddress()
    {
        return evaluator.EvaluateExpression(string.Format("(void *)((PyStringObject *)0x{0:x})->ob_sval", this.address), "void *") as Integral;
    }

    public override ExpressionValue GetCustomValue() 
    {
        var strval = GetStringValue();
        // A missing suffix counts as no custom value, so callers fall back to null.
        if (strval == null || strval.Suffix == null)
            return null;
        
        return new Custom(strval.Suffix.Trim());
    }

    public string ToDisplayString()
    {
        // Built on GetCustomValue, so it yields null whenever the evaluator gave no value or no
        // suffix.
        string result = GetCustomValue()?.ToString();
        if (result == null)
            return null;
        return KeyValueSplitter.FromPythonStringLiteral(result.Trim());
    }

    public byte[] ReadBytes()
    {
        var length = GetLength();
        var dataAddress = GetDataAddress();
        if (length == null || dataAddress == null)
            return null;
        // Both the length and the data address must resolve. The length is cast to int to size the
        // read.
        return evaluator.ReadMemory(dataAddress.Value, (int)length.Value);
    }

    private class StringChildProvider : IExpressionChildProvider
    {
        /// <summary>
        /// -1 marks the count as not yet loaded. Once it is loaded, it stays fixed for this
        /// provider's life.
        /// </summary>
        int actualChildrenCount = -1;
        PyStringExpression parent;
        public StringChildProvider(PyStringExpression parent)
        {
            this.parent = parent;
        }

        public bool ChildrenAvailable
        {
            get
            {
                return true;
            }
        }

        void EnsureCachedChildrenLoaded()
        {
            if (actualChildrenCount == -1)
            {
                var len = parent.evaluator.EvaluateExpression(string.Format("(char *)((PyStringObject *)0x{0:x})->ob_size",
                    parent.address), "char *") as Integral;
                if (len == null)
                {
                    // A failed evaluation caches zero, so later calls do not retry.
                    actualChildrenCount = 0;
                    return;
                }
                actualChildrenCount = (int)len.Value;
            }
        }

        public ExpressionChildRange QueryChildren(int firstChildIndex, int childCount)
        {
            var result = new ExpressionChildRange
            {
                Children = new List<IExpression>(),
            };
            result.FirstChildIndex = firstChildIndex;

            for (int i = 0; i < childCount; i++)
            {
                // Child 0 is the actual-members entry, so character k sits at child index k+1. For
                // example, firstChildIndex 3 with childCount 2 yields characters [2] and [3].
                if (i + firstChildIndex == 0)
                    result.Children.Add(new StaticExpressionFilter(parent.GetActualLocationFilter()) { ShortNameOverride = "[actual members]" });
                else
                    result.Children.Add(new StaticExpressionFilter(parent.CreateCharFilter(i + firstChildIndex - 1)) { ShortNameOverride = string.Format("[{0}]", i + firstChildIndex - 1) });
            }
            return result;
        }

        public int QueryChildrenCount(out ExpressionChildRange presetRange)
        {
            EnsureCachedChildrenLoaded();
            presetRange = null;
            // One is added for the actual-members entry, so an ob_size of 5 gives 6 children.
            return actualChildrenCount + 1;
        }
    }
}
