/*
 * Treats zero and any positive status code as success.
 */
namespace Microsoft.Tools.WindowsInstallerXml.UX 
    {
    internal class Hresult
        {
        public static bool Succeeded(int status)
            {
            return status >= 0;
            }
        }
    }
