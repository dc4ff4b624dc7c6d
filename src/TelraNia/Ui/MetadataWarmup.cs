using System;
using System.Reflection;

namespace TelraNia.Ui
{
    /// <summary>
    /// Loads the assemblies the program references on a background thread after start-up, so the
    /// first PDF, Markdown or dialog does not wait for them to be read from disk.
    /// </summary>
    public static class MetadataWarmup
    {
        public static void Run()
        {
            try
            {
                foreach (AssemblyName name in typeof(MetadataWarmup).Assembly.GetReferencedAssemblies())
                {
                    try { Assembly.Load(name); } catch { /* a missing optional assembly is not an error here */ }
                }
            }
            catch { }
        }
    }
}
