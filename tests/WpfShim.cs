using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace SydaFen.Tests;

internal static class WpfShim
{
    [ModuleInitializer]
    internal static void Install()
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name != "PresentationFramework") return null;
            var path = Path.Combine(Path.GetTempPath(), "fenrinor-shim-" + Environment.ProcessId, "PresentationFramework.dll");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var builder = new PersistedAssemblyBuilder(new AssemblyName("PresentationFramework") { Version = name.Version }, typeof(object).Assembly);
                var module = builder.DefineDynamicModule("PresentationFramework");
                var app = module.DefineType("System.Windows.Application", TypeAttributes.Public | TypeAttributes.Class);
                app.DefineDefaultConstructor(MethodAttributes.Public);
                app.CreateType();
                builder.Save(path);
            }
            return context.LoadFromAssemblyPath(path);
        };
    }
}
