/*
 * Writes lines to a wrapped TextWriter with one tab per indent level in front of each line.
 * BeginScope raises the level and hands Unindent to an ActionDisposable. The string subclass
 * returns the collected text from ToString.
 */
using System;
using System.IO;

public class IndentedWriter : IDisposable
{
    protected readonly TextWriter writer;
    private int indentLevel;
    private string indentPrefix = "";

    public IndentedWriter(TextWriter writer)
    {
        this.writer = writer;
    }

    public void Indent()
    {
        indentLevel++;
        indentPrefix = new string('\t', indentLevel);
    }

    public void Unindent()
    {
        // Surplus unindents stop at zero rather than going negative.
        if (indentLevel > 0)
            indentLevel--;
        indentPrefix = new string('\t', indentLevel);
    }

    public IDisposable BeginScope()
    {
        Indent();
        return new ActionDisposable(Unindent);
    }

    public void Dispose()
    {
        writer.Dispose();
    }

    public void WriteLine(string line)
    {
        writer.WriteLine(indentPrefix + line);
    }
}

public class IndentedStringWriter : IndentedWriter
{
    public IndentedStringWriter()
        : base(new StringWriter())
    {
    }

    public override string ToString()
    {
        return writer.ToString();
    }
}
