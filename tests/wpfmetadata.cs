// The plug-ins' classes implement equip_interface, whose methods name Window, so loading one
// resolves PresentationFramework. Linux has no WPF runtime: the tests hand the loader the WPF
// reference assemblies of the SDK's targeting pack (copied to wpfref/ as .ref files), with their
// ReferenceAssemblyAttribute name blotted in memory so the loader takes them. Their method
// bodies throw, so WPF still does not run: a test that touches a WPF type fails.
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;

namespace cynovia
{
    static class wpfmetadata
    {
        [ModuleInitializer]
        internal static void install()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string file = Path.Combine(System.AppContext.BaseDirectory, "wpfref", name.Name + ".ref");
                if (!File.Exists(file)) return null;
                byte[] data = File.ReadAllBytes(file);
                byte[] key = Encoding.ASCII.GetBytes("ReferenceAssemblyAttribute\0");
                for (int i = 0; i + key.Length <= data.Length; i++)
                {
                    int j = 0;
                    while (j < key.Length && data[i + j] == key[j]) j++;
                    if (j == key.Length) { data[i] = (byte)'X'; break; }
                }
                return context.LoadFromStream(new MemoryStream(data));
            };
        }
    }
}
