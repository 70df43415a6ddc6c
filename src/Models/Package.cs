/*
 * A named, serializable snapshot of a package's state. Custom serialization stores only the name
 * and the names of Local features, so a round trip keeps the name and those features only.
 */
namespace Dormerio.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Microsoft.Deployment.WindowsInstaller;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// Contains all needed data about one package or features within.
    /// </summary>
    [Serializable]
    public class Package : PackageData, ISerializable
    {
        private const string SerializedLocal = "Local";

        public Package(string name, PackageData packageData)
        {
            Name = name;
            PackageState = packageData.PackageState;
            // The dictionary is shared by reference, not copied, so later changes through either
            // object show in both.
            FeatureStates = packageData.FeatureStates;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Package"/> class.
        /// </summary>
        public Package()
        {
            Name = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Package"/> class. This is used for deserializing.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The serialization context.</param>
        public Package(SerializationInfo info, StreamingContext context)
        {
            // The implicit base constructor has already set PackageState to Unknown and created an
            // empty FeatureStates, which the loop below fills. The "Name" key must match the one
            // written in GetObjectData.
            Name = info.GetString("Name");

            List<string> local = (List<string>)info.GetValue(SerializedLocal, typeof(List<string>));
            // Only locally installed features are restored, all as Local. Absent features and the
            // package state are not part of the saved data.
            foreach (var feature in local)
            {
                FeatureStates.Add(feature, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local);
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// This is used during serialization.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The serialization context.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);

            // Only features whose state is Local are saved. A package with none saves an empty
            // list, which restores to an empty dictionary.
            List<string> local =
                FeatureStates.Where(p => p.Value == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState.Local).Select(p => p.Key)
                        .ToList();
            info.AddValue(SerializedLocal, local);
        }
    }
}
