using System.Windows;

namespace Dormerio.Helper
{
    /// <summary>
    /// The class holding a resource dictionary
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// Gets or sets resource dictionary
        /// </summary>
        public ResourceDictionary Resources { get; set; }
    }
}
