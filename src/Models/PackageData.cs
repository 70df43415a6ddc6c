/*
 * Holds a package's install state and its feature states. The detection constructor merges a
 * product code's local and absent feature lists into one dictionary keyed by feature name.
 */
namespace Dormerio.Models
{
    using System.Collections.Generic;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// Contains all needed data about one package or features within.
    /// </summary>
    public class PackageData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageData"/> class.
        /// </summary>
        public PackageData()
        {
            this.PackageState = PackageState.Unknown;
            this.FeatureStates = new Dictionary<string, FeatureState>();
        }

        public PackageData(PackageState packageState, LocalMachine.FeaturesOfProductCode featuresOfProductCode)
        {
            PackageState = packageState;

            // The capacity is the total of both lists, so filling the dictionary never needs to
            // grow it.
            FeatureStates = new Dictionary<string, FeatureState>(featuresOfProductCode.LocalFeatures.Count + featuresOfProductCode.AbsentFeatures.Count);

            foreach (var feature in featuresOfProductCode.LocalFeatures)
            {
                FeatureStates.Add(feature, FeatureState.Local);
            }

            // A feature named in both lists makes Add throw an ArgumentException. The same happens
            // for a duplicate within one list.
            foreach (var feature in featuresOfProductCode.AbsentFeatures)
            {
                FeatureStates.Add(feature, FeatureState.Absent);
            }
        }

        /// <summary>
        /// Gets or sets the package state.
        /// </summary>
        public PackageState PackageState { get; set; }

        /// <summary>
        /// Gets or sets the feature states.
        /// </summary>
        public Dictionary<string, FeatureState> FeatureStates { get; protected set; }
    }
}
