using Dormerio.Enums;
using System;

namespace Dormerio.Helper
{
    /// <summary>
    /// The class for event usage type arguments
    /// </summary>
    public class EventUsageTypeArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventUsageTypeArgs"/> class
        /// </summary>
        /// <param name="usageType">Type of the usage</param>
        public EventUsageTypeArgs(UsageType usageType)
        {
            // Set only here; the private setter keeps the usage type fixed for every handler
            // receiving these arguments.
            this.UsageType = usageType;
        }

        /// <summary>
        /// Gets the type of usage
        /// </summary>
        public UsageType UsageType { get; private set; }
    }
}
