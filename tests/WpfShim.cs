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
            // [dock] PresentationCore holds ImageSource, the type of DockItem's icon.
            var typeName = name.Name switch
            {
                "PresentationFramework" => "System.Windows.Application",
                "PresentationCore" => "System.Windows.Media.ImageSource",
                _ => null
            };
            if (typeName == null) return null;
            var path = Path.Combine(Path.GetTempPath(), "fenrinor-shim-" + Environment.ProcessId, name.Name + ".dll");
            // Tests run in parallel: one writes the shim while no other reads it half written.
            lock (typeof(WpfShim))
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var builder = new PersistedAssemblyBuilder(new AssemblyName(name.Name!) { Version = name.Version }, typeof(object).Assembly);
                    var module = builder.DefineDynamicModule(name.Name!);
                    var app = module.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class);
                    app.DefineDefaultConstructor(MethodAttributes.Public);
                    app.CreateType();
                    builder.Save(path);
                }
            }
            return context.LoadFromAssemblyPath(path);
        };
    }
}
