namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

/// <summary>
/// The test process stands for the IDE, whose MSBuild evaluates the projects that its project
/// system hands to the core (the fast up-to-date check of part 001). The package's
/// Microsoft.Build, which the core refers to for compiling only, evaluates projects on Windows
/// only; Mono's own (mono-xbuild) does it here. Set at load: Mono remembers a reference that
/// failed to load, and the core's types are looked through before that test runs.
/// </summary>
static class MonoMSBuild
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Use()
    {
        System.AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("Microsoft.Build,") ? System.Reflection.Assembly.Load("Microsoft.Build, Version=14.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a") : null;
    }
}
