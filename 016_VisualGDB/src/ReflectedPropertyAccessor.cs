/*
 * Reads and writes entries in the Properties collection of an object stored in the buffer's
 * IVsUserData under a fixed GUID, reaching it through reflection so no compile-time type is
 * needed. The object is fetched once in the constructor, and both operations quietly return null
 * or do nothing when that object is missing or any reflection step throws.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.TextManager.Interop;

class ReflectedPropertyAccessor
{
    object _textBuffer;

    public ReflectedPropertyAccessor(IVsTextLines lines)
    {
        var userData = lines as IVsUserData;
        if (userData != null)
        {
            Guid key = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
            // If the buffer offers no such data, _textBuffer stays null and both operations become
            // no-ops.
            userData.GetData(ref key, out _textBuffer);
        }
    }

    public object ReadProperty(object key)
    {
        if (_textBuffer == null)
            return null;
        try
        {
            object properties = _textBuffer.GetType().GetProperty("Properties").GetValue(_textBuffer, new object[0]);
            foreach (MethodInfo method in properties.GetType().GetMethods())
            {
                // Only the first non-generic GetProperty overload is tried. If invoking it throws,
                // the search stops and null is returned instead of trying another overload.
                if (method.IsGenericMethod || method.Name != "GetProperty")
                    continue;
                try
                {
                    return method.Invoke(properties, new object[] { key });
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public void WriteProperty(object key, object value)
    {
        if (_textBuffer == null)
            return;
        try
        {
            object properties = _textBuffer.GetType().GetProperty("Properties").GetValue(_textBuffer, new object[0]);
            foreach (MethodInfo method in properties.GetType().GetMethods())
            {
                // set_Item is the indexer setter; the first non-generic one is invoked with the
                // key and the value.
                if (!method.IsGenericMethod && method.Name == "set_Item")
                {
                    method.Invoke(properties, new object[] { key, value });
                    break;
                }
            }
        }
        catch
        {
        }
    }
}
