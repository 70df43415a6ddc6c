/*
 * Holds what a related-bundle detection event reported and makes it serializable through
 * ISerializable. Only the product code, version, operation and relation type are written. On
 * deserialization PerMachine is always set to true and BundleTag to empty, whatever they were when
 * written.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Runtime.Serialization;

namespace Dormerio.Models
{
    [Serializable]
    public class RelatedBundleInformation : ISerializable
    {
        /// <summary>
        /// A null event leaves every property at its default, including a null Version.
        /// </summary>
        public RelatedBundleInformation(DetectRelatedBundleEventArgs i)
        {
            if (i != null)
            {
                this.ProductCode = i.ProductCode;
                this.RelationType = i.RelationType;
                this.BundleTag = i.BundleTag;
                this.PerMachine = i.PerMachine;
                this.Version = i.Version;
                this.Operation = i.Operation;
            }
        }

        public RelatedBundleInformation(SerializationInfo info, StreamingContext context)
        {
            this.ProductCode = info.GetString("ProductCode");

            // Version, Operation and RelationType are stored as strings, and Version.Parse or
            // Enum.Parse throws if the stored text is absent or not a valid value.
            string version = info.GetString("Version");
            this.Version = System.Version.Parse(version);

            string op = info.GetString("Operation");
            this.Operation = (RelatedOperation)Enum.Parse(typeof(RelatedOperation), op);

            string rt = info.GetString("RelationType");
            this.RelationType = (RelationType)Enum.Parse(typeof(RelationType), rt);

            this.PerMachine = true;
            this.BundleTag = string.Empty;
        }

        public string ProductCode { get; set; }

        public RelationType RelationType { get; set; }

        public string BundleTag { get; set; }

        public bool PerMachine { get; set; }

        public Version Version { get; set; }

        public RelatedOperation Operation { get; set; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ProductCode", this.ProductCode);
            // Version must be set here because ToString is called on it directly; enums are
            // written by name.
            info.AddValue("Version", this.Version.ToString());
            info.AddValue("Operation", this.Operation.ToString());
            info.AddValue("RelationType", this.RelationType.ToString());
        }
    }
}
