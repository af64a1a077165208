// Stand-in for the installed suite's product manifest, which is not here: a component's version
// is the value `component` under the LocalMachine registry key
// SOFTWARE\ProductManifest\<product>\<suiteVersion>.
namespace Sage.Services
{
    using Microsoft.Win32;

    /// <summary>
    /// Reads the installed products' versions
    /// </summary>
    public class ProductManifestLite
    {
        /// <summary>
        /// The version text of a component, such as "9.8.0 Acc update 2", or null when there is none
        /// </summary>
        public string GetProductVersion(string product, string suiteVersion, string component)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ProductManifest\" + product + @"\" + suiteVersion))
            {
                return key == null ? null : key.GetValue(component) as string;
            }
        }
    }
}
