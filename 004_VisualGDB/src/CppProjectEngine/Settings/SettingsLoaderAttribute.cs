using System;

namespace CppProjectEngine.Settings
{
    /// <summary>
    /// Names the class that loads a settings class from where its Save method writes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsLoaderAttribute : Attribute
    {
        public readonly Type LoaderType;

        public SettingsLoaderAttribute(Type loaderType)
        {
            LoaderType = loaderType;
        }
    }
}
