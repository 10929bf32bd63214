/*
 * Binds an integer field to ResponseSession.Timeout: reading yields the current timeout and
 * writing an int replaces it.
 */
using System.Reflection;

internal class IntFieldSerializer : FieldHookBase
{
    public void ReadValue(FieldInfo field, ref object v)
    {
        v = ResponseSession.Timeout;
    }

    public void WriteValue(FieldInfo field, ref object v)
    {
        if (v is int)
        {
            ResponseSession.Timeout = (int)v;
        }
    }
}
