using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Parser for GDB/MI output records ("^done,name=value,...", "*stopped,...", "=thread-created,...")
/// and the value tree they carry: constants, tuples, lists and named results.
/// </summary>
public class MiOutput
{
    public abstract class MiValue
    {
        public virtual string AsString()
        {
            return null;
        }
    }

    public class MiConst : MiValue
    {
        public string Value;

        public MiConst(string value)
        {
            Value = value;
        }

        public override string AsString()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// A name=value pair. Inside a list it stands as an item of its own.
    /// </summary>
    public class MiInstruction : MiValue
    {
        public string Name;
        public MiValue Value;

        public MiInstruction(string name, MiValue value)
        {
            Name = name;
            Value = value;
        }

        public override string AsString()
        {
            return Value?.AsString();
        }
    }

    public class MiTuple : MiValue
    {
        public List<MiInstruction> Items = new List<MiInstruction>();

        public MiValue this[string name]
        {
            get
            {
                foreach (MiInstruction item in Items)
                    if (item.Name == name)
                        return item.Value;
                return null;
            }
        }

        /// <summary>
        /// Looks up a value by a dotted path: "frame.addr" reads "addr" in the tuple named "frame".
        /// </summary>
        public MiValue GetValue(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            MiValue current = this;
            foreach (string part in path.Split('.'))
            {
                MiTuple tuple = current as MiTuple;
                if (tuple == null)
                    return null;
                current = tuple[part];
            }
            return current;
        }

        public string GetString(string path)
        {
            return GetValue(path)?.AsString();
        }

        public int GetInt(string path, int defaultValue)
        {
            int result;
            string text = GetString(path);
            if (text == null)
                return defaultValue;
            if (text.StartsWith("0x") && int.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out result))
                return result;
            if (int.TryParse(text, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Reads an address or other unsigned number, hexadecimal with a 0x prefix or decimal; 0
        /// when the value is missing or not a number.
        /// </summary>
        public ulong GetULong(string path)
        {
            return ParseULong(GetString(path));
        }

        /// <summary>
        /// Reads an unsigned number like GetULong; false when the value is missing or not a number.
        /// </summary>
        public bool TryGetULong(string path, out ulong value)
        {
            return KeyValueSplitter.ParseULong(GetString(path), out value);
        }

        /// <summary>
        /// The values of a list, or of a tuple, at the path; for named results inside a list their
        /// values.
        /// </summary>
        public IEnumerable<MiValue> GetList(string path)
        {
            MiValue value = GetValue(path);
            if (value is MiList)
            {
                List<MiValue> result = new List<MiValue>();
                foreach (MiValue item in ((MiList)value).Items)
                    result.Add(item is MiInstruction ? ((MiInstruction)item).Value : item);
                return result;
            }
            if (value is MiTuple)
            {
                List<MiValue> result = new List<MiValue>();
                foreach (MiInstruction item in ((MiTuple)value).Items)
                    result.Add(item.Value);
                return result;
            }
            return null;
        }

        /// <summary>
        /// The named results of a list or tuple at the path; plain list values come with an empty
        /// name.
        /// </summary>
        public List<MiInstruction> GetResultList(string path)
        {
            MiValue value = GetValue(path);
            if (value is MiList)
            {
                List<MiInstruction> result = new List<MiInstruction>();
                foreach (MiValue item in ((MiList)value).Items)
                    result.Add(item as MiInstruction ?? new MiInstruction("", item));
                return result;
            }
            if (value is MiTuple)
                return new List<MiInstruction>(((MiTuple)value).Items);
            return null;
        }
    }

    public class MiList : MiValue
    {
        public List<MiValue> Items = new List<MiValue>();
    }

    /// <summary>
    /// One output record: the token, the record kind ('^' result, '*' exec, '+' status, '='
    /// notify), the class ("done", "stopped", ...) and the results that follow it.
    /// </summary>
    public class MiResponse
    {
        public ulong? Token;
        public char Kind;
        public string RecordClass;
        public MiTuple Results;

        public MiValue GetValue(string path)
        {
            return Results?.GetValue(path);
        }

        public override string ToString()
        {
            return Kind + RecordClass;
        }
    }

    /// <summary>
    /// Parses one record line. Without parseResults only the token, kind and class are read. A
    /// strict parse returns null on any malformed input; otherwise the results parsed up to the
    /// fault are kept (LLDB's MI front-end emits records that do not follow the grammar).
    /// </summary>
    public MiResponse Parse(string line, bool parseResults, bool strict)
    {
        if (string.IsNullOrEmpty(line))
            return null;

        int pos = 0;
        while (pos < line.Length && char.IsDigit(line[pos]))
            pos++;

        MiResponse response = new MiResponse();
        if (pos > 0)
        {
            ulong token;
            if (ulong.TryParse(line.Substring(0, pos), out token))
                response.Token = token;
        }

        if (pos >= line.Length)
            return null;
        char kind = line[pos];
        if (kind != '^' && kind != '*' && kind != '+' && kind != '=')
            return null;
        response.Kind = kind;
        pos++;

        int classEnd = line.IndexOf(',', pos);
        if (classEnd == -1)
            classEnd = line.Length;
        response.RecordClass = line.Substring(pos, classEnd - pos).TrimEnd();
        if (response.RecordClass.Length == 0)
            return null;
        pos = classEnd;

        if (!parseResults)
            return response;

        response.Results = new MiTuple();
        while (pos < line.Length)
        {
            if (line[pos] != ',')
            {
                if (strict && line.Substring(pos).Trim().Length > 0)
                    return null;
                break;
            }
            pos++;
            MiInstruction result = ParseResult(line, ref pos);
            if (result == null)
            {
                if (strict)
                    return null;
                break;
            }
            response.Results.Items.Add(result);
        }
        return response;
    }

    static MiInstruction ParseResult(string text, ref int pos)
    {
        int start = pos;
        while (pos < text.Length && text[pos] != '=' && text[pos] != ',' && text[pos] != '{' && text[pos] != '[' && text[pos] != '"' && text[pos] != '}' && text[pos] != ']')
            pos++;
        if (pos >= text.Length || text[pos] != '=' || pos == start)
            return null;
        string name = text.Substring(start, pos - start).Trim();
        pos++;
        MiValue value = ParseValue(text, ref pos);
        if (value == null)
            return null;
        return new MiInstruction(name, value);
    }

    static MiValue ParseValue(string text, ref int pos)
    {
        if (pos >= text.Length)
            return null;
        switch (text[pos])
        {
            case '"':
                {
                    string value = ParseCString(text, ref pos);
                    return value == null ? null : new MiConst(value);
                }
            case '{':
                {
                    pos++;
                    MiTuple tuple = new MiTuple();
                    if (pos < text.Length && text[pos] == '}')
                    {
                        pos++;
                        return tuple;
                    }
                    while (true)
                    {
                        MiInstruction result = ParseResult(text, ref pos);
                        if (result == null)
                            return null;
                        tuple.Items.Add(result);
                        if (pos >= text.Length)
                            return null;
                        if (text[pos] == '}')
                        {
                            pos++;
                            return tuple;
                        }
                        if (text[pos] != ',')
                            return null;
                        pos++;
                    }
                }
            case '[':
                {
                    pos++;
                    MiList list = new MiList();
                    if (pos < text.Length && text[pos] == ']')
                    {
                        pos++;
                        return list;
                    }
                    while (true)
                    {
                        MiValue item;
                        if (text[pos] == '"' || text[pos] == '{' || text[pos] == '[')
                            item = ParseValue(text, ref pos);
                        else
                            item = ParseResult(text, ref pos);
                        if (item == null)
                            return null;
                        list.Items.Add(item);
                        if (pos >= text.Length)
                            return null;
                        if (text[pos] == ']')
                        {
                            pos++;
                            return list;
                        }
                        if (text[pos] != ',')
                            return null;
                        pos++;
                    }
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads a C string starting at the opening quote and leaves pos after the closing one.
    /// </summary>
    static string ParseCString(string text, ref int pos)
    {
        int end = pos + 1;
        while (end < text.Length && text[end] != '"')
        {
            if (text[end] == '\\')
                end++;
            end++;
        }
        if (end >= text.Length)
            return null;
        string value = KeyValueSplitter.Unescape(text.Substring(pos, end + 1 - pos));
        pos = end + 1;
        return value;
    }

    public static ulong ParseULong(string text)
    {
        if (text == null)
            return 0;
        text = text.Trim();
        int space = text.IndexOf(' ');
        if (space != -1)
            text = text.Substring(0, space);
        ulong result;
        if (text.StartsWith("0x") || text.StartsWith("0X"))
        {
            if (ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out result))
                return result;
            return 0;
        }
        if (ulong.TryParse(text, out result))
            return result;
        return 0;
    }
}
