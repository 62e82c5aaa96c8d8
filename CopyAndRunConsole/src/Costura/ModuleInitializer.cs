namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the C# compiler takes one declared in the assembly itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Costura
{
    static class ModuleInitializer
    {
        /// <summary>
        /// Runs when the module loads, before Main is compiled, so the embedded Newtonsoft.Json
        /// resolves through AssemblyLoader.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}
