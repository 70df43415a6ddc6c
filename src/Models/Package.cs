/*
 * A named, serializable snapshot of a package's state. Custom serialization stores only the name
 * and the names of Local features, so a round trip keeps the name and those features only.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Dormerio.Models
{
  [Serializable]
  public class Package : PackageData, ISerializable
  {
    private const string SerializedLocal = "Local";

    public Package() => this.Name = string.Empty;

    public Package(string name, PackageData packageData)
    {
      this.Name = name;
      this.PackageState = packageData.PackageState;
      // Assigns the same dictionary instance, so changes to feature states show through both
      // objects.
      this.FeatureStates = packageData.FeatureStates;
    }

    /// <summary>
    /// A deserialized package gets each stored feature as Local; PackageState stays Unknown from
    /// the base constructor, and absent features are not restored.
    /// </summary>
    public Package(SerializationInfo info, StreamingContext context)
    {
      this.Name = info.GetString("Name");
      List<string> stringList = (List<string>) info.GetValue("Local", typeof (List<string>));
      foreach (string key in stringList)
        this.FeatureStates.Add(key, FeatureState.Local);
    }

    public string Name { get; set; }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("Name", (object) this.Name);
      // Only Local features are written; other states are dropped.
      List<string> list = this.FeatureStates.Where<KeyValuePair<string, FeatureState>>((Func<KeyValuePair<string, FeatureState>, bool>) (p => p.Value == FeatureState.Local)).Select<KeyValuePair<string, FeatureState>, string>((Func<KeyValuePair<string, FeatureState>, string>) (p => p.Key)).ToList<string>();
      info.AddValue("Local", (object) list);
    }
  }
}
