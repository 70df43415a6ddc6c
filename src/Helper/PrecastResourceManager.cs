using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Dormerio.Helper
{
    /// <summary>
    /// The class for precast resource helper
    /// </summary>
    public class PrecastResourceManager : ResourceManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PrecastResourceManager"/> class
        /// </summary>
        /// <param name="baseName">The base name</param>
        /// <param name="assembly">The assembly name</param>
        public PrecastResourceManager(string baseName, Assembly assembly)
                    : base(baseName, assembly)
        {
        }

        /// <summary>
        /// Gets the string value of resource
        /// </summary>
        /// <param name="name">The name of resource</param>
        /// <returns>Return string value</returns>
        public override string GetString(string name)
        {
            try
            {
                // The variant key is tried first, e.g. "Title_Precast" before "Title".
                string val = base.GetString(name + "_Precast");
                // A missing variant gives null, whose Length throws and the catch reads the plain
                // name; an empty variant string also falls back.
                if (val.Length == 0)
                {
                    val = base.GetString(name);
                }

                return val;
            }
            catch
            {
                // The plain lookup lies outside the try, so its exceptions reach the caller.
                return base.GetString(name);
            }
        }

        /// <summary>
        /// Gets the string value of culture info resource
        /// </summary>
        /// <param name="name">The name of the resource</param>
        /// <param name="culture">The culture info</param>
        /// <returns>Return string value</returns>
        public override string GetString(string name, CultureInfo culture)
        {
            try
            {
                string val = base.GetString(name + "_Precast", culture);
                // A missing variant falls back here, but an empty variant string is returned as it
                // is.
                if (val == null)
                {
                    val = base.GetString(name, culture);
                }

                return val;
            }
            catch
            {
                return base.GetString(name, culture);
            }
        }
    }
}
