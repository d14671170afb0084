// The plug-ins' classes implement equip_interface, whose methods name Window, so loading one
// resolves PresentationFramework. Linux has no WPF runtime: the tests hand the loader the WPF
// reference assemblies of the SDK's targeting pack (copied to wpfref/ as .ref files by tests.csproj), with their
// ReferenceAssemblyAttribute name blotted in memory so the loader takes them, in a context of
// their own (the runtime's WindowsBase facade holds that name in the default one). Their method
// bodies throw, so WPF still does not run: a test that touches a WPF type fails.
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;

namespace cynovia
{
    class wpfmetadata : AssemblyLoadContext
    {
        [ModuleInitializer]
        internal static void install()
        {
            wpfmetadata context = new wpfmetadata();
            Default.Resolving += (defaultcontext, name) => File.Exists(file(name)) ? context.LoadFromAssemblyName(name) : null;
        }

        static string file(AssemblyName name)
        {
            return Path.Combine(System.AppContext.BaseDirectory, "wpfref", name.Name + ".ref");
        }

        protected override Assembly Load(AssemblyName name)
        {
            if (!File.Exists(file(name))) return null;
            byte[] data = File.ReadAllBytes(file(name));
            byte[] key = Encoding.ASCII.GetBytes("ReferenceAssemblyAttribute\0");
            for (int i = 0; i + key.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < key.Length && data[i + j] == key[j]) j++;
                if (j == key.Length) { data[i] = (byte)'X'; break; }
            }
            return LoadFromStream(new MemoryStream(data));
        }
    }
}
