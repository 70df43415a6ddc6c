/*
 * Records a related MSI package found during detection (its name, product code, version and
 * related operation) and serializes those four values as strings through ISerializable.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Runtime.Serialization;

namespace Dormerio.Models
{
    [Serializable]
    public class RelatedPackageData : ISerializable
    {
        /// <summary>
        /// The optional event lets the class be created empty and filled through its setters; with
        /// null, every property keeps its default.
        /// </summary>
        public RelatedPackageData(DetectRelatedMsiPackageEventArgs drmpea = null)
        {
            if (drmpea != null)
            {
                this.Name = drmpea.PackageId;
                this.ProductCode = drmpea.ProductCode;
                this.Version = drmpea.Version;
                this.Operation = drmpea.Operation;
            }
        }

        public RelatedPackageData(SerializationInfo info, StreamingContext context)
        {
            this.Name = info.GetString("Name");
            this.ProductCode = info.GetString("ProductCode");
            string version = info.GetString("Version");
            this.Version = version == null ? null : System.Version.Parse(version);
            // Operation is stored by enum name and parsed back, so an unknown or absent name makes
            // Enum.Parse throw.
            string op = info.GetString("Operation");
            this.Operation = (RelatedOperation)Enum.Parse(typeof(RelatedOperation), op);
        }

        public string Name { get; set; }

        public string ProductCode { get; set; }

        public Version Version { get; set; }

        public RelatedOperation Operation { get; set; }

        /// <summary>
        /// A null Version is written as null and read back as null.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", this.Name);
            info.AddValue("ProductCode", this.ProductCode);
            info.AddValue("Version", this.Version?.ToString());
            info.AddValue("Operation", this.Operation.ToString());
        }
    }
}
