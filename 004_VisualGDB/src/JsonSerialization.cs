/*
 * Converts between parsed JSONObject trees and .NET objects by reflection, and splits a text file
 * into tokens. DeserializeValue picks a conversion from the target type and recurses into array
 * elements, dictionary values and public fields. WriteValue recurses the other way, appending to
 * one shared IndentedTextBuilder; Serialize and SerializeToLines each create that builder and read
 * it back. TokenFileReader is separate: it lazily yields quoted or backslash-escaped unquoted
 * tokens from a file's text.
 */
using ZalmeZa.Debugging.Tracing;
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Linq;
using ZalmeZa.FileFormats;
using System.IO;



/// <summary>
/// Fields carrying this attribute are skipped by DeserializeValue only; WriteValue does not check
/// it, so such fields are still written.
/// </summary>
public class IgnoreFieldAttribute : Attribute
{

}

public static class JsonSerialization
{

    /// <summary>
    /// Treats both a real JSON null and the string "null" as null, so a quoted "null" also
    /// deserializes to a null string, array or object.
    /// </summary>
    static bool IsNull(JSONObject input)
    {
        var asString = input as JSONObject.String;

        if (asString != null && asString.Value == "null")

            return true;

        if (input is JSONObject.Null)
            return true;

        return false;
    }

    [ProvidesChunk]
    public static _Ty Deserialize<_Ty>(JSONObject input, bool ignoreErrors = false) =>

               (_Ty)DeserializeValue(typeof(_Ty), input, ignoreErrors);

    /// <summary>
    /// With ignoreErrors set, the caller returns null in place of the value, so the bad member or
    /// element is left as null instead of aborting the whole read.
    /// </summary>
    static object ReportError(bool ignoreErrors, string expectedType)
    {
        if (ignoreErrors)
            return null;

        throw new Exception("Expected a JSON" + expectedType);
    }

    /// <summary>
    /// Branch order matters: string, arrays and dictionaries are classes too, so they must be
    /// tested before the general class/struct branch, which would otherwise treat them as field
    /// bags.
    /// </summary>
    public static object DeserializeValue(Type targetType, JSONObject input, bool ignoreErrors = false)
    {
        if (targetType == typeof(string))
        {

            // Integers are accepted for strings and rendered in decimal, e.g. JSON 42 becomes
            // "42".
            if (input is JSONObject.Int i)
                return i.Value.ToString();

            if (input is JSONObject.String s)
                return s.Value;

            if (IsNull(input))
                return null;

            return ReportError(ignoreErrors, "string");
        }

        if (targetType == typeof(int) ||
            targetType == typeof(uint) ||
            targetType == typeof(long) ||
            targetType == typeof(ulong))
        {
            var i = input as JSONObject.Int;

            if (i == null)
                return ReportError(ignoreErrors, "integer");

            // Convert.ChangeType range-checks the integer, so -1 read into a uint throws
            // OverflowException even when ignoreErrors is set.
            return Convert.ChangeType(i.Value, targetType);
        }

        // Any non-integer input, including a wrong kind, yields null here without going through
        // ReportError.
        if (targetType == typeof(int?))
        {
            var i = input as JSONObject.Int;

            if (i == null)
                return null;

            return (int)i.Value;
        }

        if (targetType == typeof(bool))
        {
            var b2 = input as JSONObject.Bool;

            if (b2 == null)
                return ReportError(ignoreErrors, "bool");

            return b2.Value;
        }

        if (targetType == typeof(double))
        {
            var i = input as JSONObject.Int;

            // Integers are widened, so JSON 3 read as double gives 3.0.
            if (i != null)
                return (double)i.Value;

            var d = input as JSONObject.Float;

            if (d != null)
                return d.Value;

            return ReportError(ignoreErrors, "double");
        }

        if (targetType.IsArray)
        {
            if (IsNull(input))
                return null;

            var l = input as JSONObject.List;

            if (l == null)
                return ReportError(ignoreErrors, "list");

            // The array takes the list's length; each element is read recursively, so with
            // ignoreErrors a bad element becomes null in place.
            var arr = Array.CreateInstance(targetType.GetElementType(), l.Contents.Length);

            for (int i = 0; i < arr.Length; i++)
                arr.SetValue(DeserializeValue(targetType.GetElementType(), l.Contents[i], ignoreErrors), i);

            return arr;
        }

        if (targetType == typeof(Dictionary<string, string>))
        {
            var dic = input as JSONObject.Dictionary;

            if (dic == null)
                return ReportError(ignoreErrors, "object");

            // Each value becomes its JSONObject's ToString() text, so values of any JSON kind are
            // accepted without a type check.
            return dic.Contents.ToOverridingDictionary(a => a.Key, a => a.Value.ToString());
        }

        // Handles other string-keyed dictionaries; the type needs a public parameterless
        // constructor and an Add(string, TValue) method, which is invoked once per JSON entry with
        // the recursively read value.
        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Dictionary<, >) && targetType.GetGenericArguments()[0] == typeof(string))
        {
            var targetTypeParams = targetType.GetGenericArguments();

            var dic = input as JSONObject.Dictionary;

            if (dic == null)
                return ReportError(ignoreErrors, "object");

            var mic = targetType.GetConstructor(new Type[0]) ?? throw new Exception($"No default constructor for {targetType}");
            var targetObject = mic.Invoke(new object[0]);

            var deepAddMethod = targetType.GetMethod("Add", targetTypeParams);
            if (deepAddMethod == null)
                throw new Exception("Failed to get the 'add' method for " + targetType);

            var DeefAddMethod = deepAddMethod;
            foreach (var i in dic.Contents)
                DeefAddMethod.Invoke(targetObject, new object[] { i.Key, DeserializeValue(targetTypeParams[1], i.Value, ignoreErrors) });

            return targetObject;
        }


        // The instance is created before the null test. Only public fields are filled; each is
        // looked up by its own name first, and a missing key leaves the field at its default.
        if (targetType.IsClass || targetType.IsValueType)
        {

            object targetObject;

            if (targetType.IsValueType)
                targetObject = Activator.CreateInstance(targetType);
            else
                targetObject = targetType.GetConstructor(new Type[0]).Invoke(new object[0]);

            if (IsNull(input))
                return null;

            var dic = input as JSONObject.Dictionary;

            if (dic == null)
                return ReportError(ignoreErrors, "object");

            foreach (var i in targetType.GetFields())
                if (i.GetCustomAttributes(typeof(IgnoreFieldAttribute), false).IsNullOrEmpty())
                {
                    var c2 = dic.TryLookupValue(i.Name);

                    // On reading, every JsonName attribute's name is tried in turn whatever its
                    // UseForWriting flag; the first name present in the object wins.
                    if (c2 == null)
                        foreach (var attr in i.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>())
                        {
                            c2 = dic.TryLookupValue(attr.Name ?? "");
                            if (c2 != null)
                                break;
                        }

                    if (c2 != null)
                        i.SetValue(targetObject, DeserializeValue(i.FieldType, c2, ignoreErrors));
                }

            return targetObject;
        }

        throw new Exception($"Type {targetType} not supported by JSON serializer");
    }

    /// <summary>
    /// Writes one value onto the builder's current line, recursing into arrays and members;
    /// containers start new lines through the builder.
    /// </summary>
    static void WriteValue(object value, IndentedTextBuilder builder)
    {

        var dic = builder;

        // Null is written as an empty object on a new line; member nulls never reach here because
        // the member loops skip them, so this covers the root value and null array elements.
        if (value == null)
        {
            dic.NewLine("{}");
            return;
        }

        var type = value.GetType();
        // Numbers are written bare, in the invariant culture, and bool as true or false.
        if (type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(double))
        {
            dic.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            return;
        }

        if (type == typeof(bool))
        {
            dic.Append((bool)value ? "true" : "false");
            return;
        }

        if (type == typeof(string))
        {
            dic.Append("\"" + EscapeString((string)value) + "\"");
            return;
        }

        // The opening bracket stays on the current line, each element starts a new line inside the
        // Indent scope, and commas go before every element but the first. The closing bracket
        // comes on a new line after the scope ends.
        if (type.IsArray)
        {
            bool first = true;

            dic.Append("[");
            using (dic.Indent())
            {
                dic.NewLine("");
                foreach (var i in (Array)value)
                {
                    if (first)
                        first = false;
                    else
                    {
                        dic.Append(",");
                        dic.NewLine("");
                    }

                    WriteValue(i, builder);
                }
            }

            dic.NewLine("]");
            return;
        }

        // Public properties are written before public fields, both under the same first flag so
        // commas stay correct across the two loops; members whose value is null are left out
        // entirely.
        if (type.IsClass || type.IsValueType)
        {
            dic.Append("{");
            using (dic.Indent())
            {
                dic.NewLine("");
                bool first = true;

                foreach (var i in type.GetProperties())
                {
                    var memberValue = i.GetValue(value, new object[0]);
                    if (memberValue != null)
                    {
                        string name = i.Name;

                        var attr = i.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>().FirstOrDefault();
                        // A JsonName attribute renames the member only when its UseForWriting flag is
                        // set; a set flag with a null name skips the member.
                        if (attr != null && attr.UseForWriting)
                        {
                            if (attr.Name == null)
                                continue;

                            name = attr.Name;
                        }

                        if (first)
                            first = false;
                        else
                        {
                            dic.Append(",");
                            dic.NewLine("");
                        }

                        dic.Append("\"" + EscapeString(name) + "\": ");
                        WriteValue(memberValue, builder);
                    }
                }

                foreach (var i in type.GetFields())
                {
                    var memberValue = i.GetValue(value);
                    if (memberValue != null)
                    {
                        string name = i.Name;

                        var attr = i.GetCustomAttributes(typeof(JsonNameAttribute), false).OfType<JsonNameAttribute>().FirstOrDefault();
                        // Same naming rule as for properties: only a UseForWriting attribute
                        // renames, and one with a null name drops the field from the output.
                        if (attr != null && attr.UseForWriting)
                        {
                            if (attr.Name == null)
                                continue;

                            name = attr.Name;
                        }

                        if (first)
                            first = false;
                        else
                        {
                            dic.Append(",");
                            dic.NewLine("");
                        }

                        dic.Append("\"" + EscapeString(name) + "\": ");
                        WriteValue(memberValue, builder);
                    }
                }
            }
            dic.NewLine("}");
            return;
        }

        throw new Exception("Unsupported object type for JSON serialization");
    }

    /// <summary>
    /// Escapes the backslash, the double quote and the control characters \r, \n, \t, \b and \f;
    /// e.g. a"b becomes a\"b. All other characters are copied as they are.
    /// </summary>
    public static string EscapeString(string a)
    {
        var a2 = new System.Text.StringBuilder();

        foreach (var i in a)
        {
            switch (i)
            {
                case '\r':
                    a2.Append(@"\r");
                    continue;
                case '\n':
                    a2.Append(@"\n");
                    continue;
                case '\t':
                    a2.Append(@"\t");
                    continue;
                case '\b':
                    a2.Append(@"\b");
                    continue;
                case '\f':
                    a2.Append(@"\f");
                    continue;
                case '\\':
                    a2.Append(@"\\");
                    continue;
                case '\"':
                    a2.Append("\\\"");
                    continue;
                // A single quote falls through to the default and is copied unescaped, as are
                // other control characters.
                case '\'':
                default:
                    a2.Append(i);
                    break;
            }
        }
        return a2.ToString();
    }

    /// <summary>
    /// Returns the whole text, including the line breaks WriteValue put in through NewLine.
    /// </summary>
    public static string Serialize(object a)
    {
        IndentedTextBuilder func = new IndentedTextBuilder();

        WriteValue(a, func);

        return func.ToString();
    }

    /// <summary>
    /// Same output as Serialize, but returned as the builder's separate lines.
    /// </summary>
    public static string[] SerializeToLines(object a)
    {
        IndentedTextBuilder func = new IndentedTextBuilder();
        WriteValue(a, func);

        return func.GetLines();
    }
}


/// <summary>
/// Splits a file's text into tokens; an unquoted token ends at whitespace unless that whitespace is
/// a space after an odd run of backslashes.
/// </summary>
public static class TokenFileReader
{
    public static IEnumerable<string> ReadTokens(string filePath)
    {
        var content = System.IO.File.ReadAllText(filePath);
        for (int i = 0; i < content.Length; )
        {
            // Whitespace and stray backslashes between tokens are skipped, so a lone backslash
            // never becomes a token.
            while (i < content.Length && (char.IsWhiteSpace(content[i]) || content[i] == '\\'))
                i++;
            if (i >= content.Length)
                break;

            int start = i;
            bool removeEscapedSpaces = false, removeEscapedNumbers = false, removeDoubleDollars = false;

            if (content[i] != '\"')
            {
                int escapeCount = 0;
                while (i < content.Length)
                {
                    if (char.IsWhiteSpace(content[i]))
                    {
                        // An odd backslash count means the space is escaped: a\ b stays one token,
                        // later turned into "a b"; a\\ b (count 2) ends at the space.
                        if (content[i] == ' ' && (escapeCount % 2) == 1)
                        {
                            removeEscapedSpaces = true;
                        }
                        else
                            break;
                    }
                    else if (content[i] == '#')
                        removeEscapedNumbers = true;
                    else if (content[i] == '$')
                        removeDoubleDollars = true;

                    if (content[i] == '\\')
                        escapeCount++;
                    else
                        escapeCount = 0;

                    i++;
                }
            }
            else
            {

                // A quoted token is taken verbatim up to the next double quote, with no
                // unescaping; an unterminated quote runs to the end of the file.
                start = ++i;

                while (i < content.Length && content[i] != '\"')
                    i++;
            }

            var name = content.Substring(start, i - start);

            if (removeEscapedSpaces)
                name = name.Replace(@"\ ", " ");
            if (removeEscapedNumbers)
                name = name.Replace(@"\#", "#");

            if (removeDoubleDollars)
                name = name.Replace(@"$$", "$");

            // Drops an escaped drive colon: C\:/x has a backslash at index 1 and a colon at index
            // 2, so it becomes C:/x; quoted tokens are checked too.
            if (name.Length > 3 && name[1] == '\\' && name[2] == ':')
                name = name.Remove(1, 1);

            yield return name;
            // Steps past the closing quote so the next scan does not start a new quoted token
            // there.
            if (i < content.Length && content[i] == '\"')
                i++;

        }
    }
}


