using System.Collections.Generic;
using System.Linq;
using Dormerio.Helper.PrettyException;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;

namespace Dormerio.Models
{
    /// <summary>
    /// Providing a friendly Log for already planned business logic.
    /// </summary>
    public class StructuredLogForPlan
    {
        /// <summary>
        /// Collects planned package and feature changes in the order they are reported, to be
        /// summarised later.
        /// </summary>
        private readonly List<PackageLog> entries;
        private readonly List<FeatureLog> featureChanges;
        private readonly int requestStateOptionsCount;

        public StructuredLogForPlan()
        {
            this.entries = new List<PackageLog>();
            this.featureChanges = new List<FeatureLog>();
            this.requestStateOptionsCount = Enum.GetNames(typeof(RequestState)).Length;
        }

        public void PackageBegin(string packageId, RequestState from, RequestState to)
        {
            PackageLog pl = new PackageLog() { PackageId = packageId, From = from, To = to };
            this.entries.Add(pl);
        }

        public void PackageMsiFeature(string packageId, string featureId, FeatureState from, FeatureState to)
        {
            FeatureLog fl = new FeatureLog() { PackageId = packageId, From = from, To = to, FeatureId = featureId };
            this.featureChanges.Add(fl);
        }

        /// <summary>
        /// Groups the planned packages by their state change, e.g. "Absent -> Present".
        /// </summary>
        /// <returns>Summary</returns>
        public SortedDictionary<string, string> MeasurePackageSummary()
        {
            // Value encodes the pair (From, To) as one integer, so each group holds exactly one
            // state transition.
            var results = this.entries.GroupBy(p => p.Value);

            var sortedDictionary = new SortedDictionary<string, string>();
            foreach (var result in results)
            {
                // A group is never empty, so r is always set; its FromTo text becomes the key.
                var r = result.FirstOrDefault();
                if (r != null)
                {
                    var key = r.FromTo;
                    // Package ids are joined with spaces in the order they were planned, for
                    // example "A B".
                    var value = string.Join(" ", result.Select(p => p.PackageId));
                    // Add throws on a duplicate key; keys are unique because each Value maps to
                    // exactly one FromTo text.
                    sortedDictionary.Add(key, value);
                }
            }
            return sortedDictionary;
        }

        /// <summary>
        /// Groups the planned features by their state change and then by their package.
        /// </summary>
        /// <returns>Details</returns>
        public SortedDictionary<string, SortedDictionary<string, string>> MeasureFeatureSummary()
        {
            // Same grouping by transition as packages; inside each transition the features are
            // grouped again by package.
            var results = this.featureChanges.GroupBy(f => f.Value);

            var sortedDictionary = new SortedDictionary<string, SortedDictionary<string, string>>();

            foreach (var result in results)
            {
                var r = result.FirstOrDefault();
                if (r != null)
                {
                    var key = r.FromTo;

                    var value = new SortedDictionary<string, string>();

                    foreach (IGrouping<string, FeatureLog> g in result.GroupBy(p => p.PackageId))
                    {
                        var s = string.Join(" ", g.Select(p => p.FeatureId));
                        // Each package key is unique within its transition group, so Add cannot
                        // throw here.
                        value.Add(g.Key, s);
                    }
                    sortedDictionary.Add(key, value);
                }
            }
            return sortedDictionary;
        }

        public class PackageLog
        {
            private static readonly int MaxRequestState;

            static PackageLog()
            {
                MaxRequestState = Enum.GetNames(typeof(RequestState)).Length;
            }
            public PackageLog() 
            {
                this.From = 0;
                this.To = 0;
                this.PackageId = string.Empty;
            }
            public RequestState From { get; set; }
            public RequestState To { get; set; }
            public string PackageId { get; set; }
            /// <summary>
            /// Mixed-radix code with base N = number of enum names: with N = 5, From 2 and To 3
            /// gives 13. It stays unique while the enum values lie in 0..N-1.
            /// </summary>
            public int Value => MaxRequestState * (int)From + (int)To;
            public string FromTo => $"{From} -> {To}";
        }

        public class FeatureLog
        {
            private static readonly int MaxRequestState;

            static FeatureLog()
            {
                MaxRequestState = Enum.GetNames(typeof(FeatureState)).Length;
            }
            public FeatureLog() 
            {
                this.From = 0;
                this.To = 0;
                this.PackageId = string.Empty;
                this.FeatureId = string.Empty;
            }
            public FeatureState From { get; set; }
            public FeatureState To { get; set; }
            public string FeatureId { get; set; }
            public string PackageId { get; set; }
            /// <summary>
            /// Uses the count of FeatureState names as the base; the field name is shared with
            /// PackageLog, but the enum differs.
            /// </summary>
            public int Value => MaxRequestState * (int)From + (int)To;
            public string FromTo => $"{From} -> {To}";
        }
    }
}
