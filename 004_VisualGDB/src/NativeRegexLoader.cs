/*
 * Adapts a native regex factory to the MeldeTia engine interface and self-tests it before handing
 * it out. Every regex object keeps its native handle and sends each call back to the same factory
 * with that handle. LoadRegexEngine runs one sample pattern and only returns the engine if its
 * group count, match test and captured group all check out, otherwise it reports the error and
 * returns null.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using BSPEngine;

internal static class NativeRegexLoader
{
    class NativeRegexEngineAdapter : MeldeTia.INativeRegexEngine
    {
        INativeFactory m_RegexEngine;

        public NativeRegexEngineAdapter(INativeFactory engine)
        {
            m_RegexEngine = engine;
        }

        public MeldeTia.INativeRegex CreateRegexObject([MarshalAs(UnmanagedType.LPWStr)] string pattern, [MarshalAs(UnmanagedType.I4)] IResolver options)
        {
            // A zero handle means the factory rejected the pattern, so the caller gets null
            // instead of an object.
            var impl = m_RegexEngine.Open(pattern, options);
            if (impl == IntPtr.Zero)
                return null;
            return new NativeRegexObject(impl, m_RegexEngine);
        }

        class NativeRegexObject : MeldeTia.INativeRegex
        {
            /// <summary>
            /// Native handle passed as the first argument to every factory call on this object.
            /// </summary>
            IntPtr m_Instance;
            INativeFactory m_RegexEngine;

            public NativeRegexObject(IntPtr instance, INativeFactory engine)
            {
                m_Instance = instance;
                m_RegexEngine = engine;
            }

            public int GroupCount
            {
                // The group count comes from the factory's Close call on the handle.
                get { return m_RegexEngine.Close(m_Instance); }
            }

            [return: MarshalAs(UnmanagedType.I1)]
            public bool IsMatch([MarshalAs(UnmanagedType.LPWStr)] string line)
            {
                return m_RegexEngine.TryLock(m_Instance, line);
            }

            [return: MarshalAs(UnmanagedType.I1)]
            public bool Match([MarshalAs(UnmanagedType.LPWStr)] string line, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2), Out()] MeldeTia.BasicRegexGroup[] output, int groupCount)
            {
                return m_RegexEngine.MatchPattern(m_Instance, line, output, groupCount);
            }
        }
    }

    public static MeldeTia.INativeRegexEngine LoadRegexEngine()
    {
        try
        {
            NativeRegexEngineAdapter instance = new NativeRegexEngineAdapter(NativeRegexLibrary.Instance);
            var obj = instance.CreateRegexObject("^test(.*)$", IResolver.RegularExpression);
            // A null object from CreateRegexObject makes this access throw, which the catch below
            // turns into a null result.
            if (obj.GroupCount != 2)
                throw new Exception("Mismatching group count");
            if (!obj.IsMatch("test123"))
                throw new Exception("IsMatch() test failed");

            var g = new MeldeTia.BasicRegexGroup[2];
            if (!obj.Match("test123", g, 2))
                throw new Exception("Match() test failed");

            // In "test123", group 1 starts after the four characters of "test", so index 4, value
            // "123", length 3.
            if (g[1].Value != "123" || g[1].Index != 4 || g[1].Length != 3)
                throw new Exception("Invalid output from Match()");

            return instance;
        }
        catch (Exception ex)
        {
            // Both branches return null, so callers must treat null as "no engine".
            if (AppHost.ActionRunner.IsInteractive)
                Dialogs2.ShowException(ex);
            else
                Diagnostics2.Log.Error(ex, "failed to load regular expressions");
            return null;
        }
    }
}
