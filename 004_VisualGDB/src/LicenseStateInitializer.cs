using System;

class LicenseStateInitializer
{
    public LicenseStateInitializer()
    {
        var q = System.Reflection.Assembly.GetExecutingAssembly().GetType(string.Format("{0:x}", ConstantsHolder.g + 77), throwOnError: false);
        q.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)[0].SetValue(null, typeof(KeyHolder).FullName + "|" + typeof(LicenseManager).FullName);
    }
}
