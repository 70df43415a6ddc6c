/*
 * Wraps a dictionary of detected package data keyed by package id, and presents it as Package
 * objects, either all of them or filtered by package state.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormerio.Models
{
    /// <summary>
    /// Fixup the JSON model for API.
    /// </summary>
    public class Refurbished
    {
        public Refurbished(Dictionary<string, PackageData> data) => this.Data = data;

        public List<Package> All
        {
            get
            {
                // Creates new Package objects on every read, with the list pre-sized to the entry
                // count, so changes to the wrapped dictionary show up on the next read.
                List<Package> result = new List<Package>(this.Data.Count);
                foreach (KeyValuePair<string, PackageData> pair in this.Data)
                {
                    result.Add(new Package(pair.Key, pair.Value));
                }

                return result;
            }
        }

        /// <summary>
        /// Each filtered view calls All again and filters lazily, so every enumeration rebuilds the
        /// full list.
        /// </summary>
        public IEnumerable<Package> Absent => this.All.Where(p => p.PackageState == PackageState.Absent);

        public IEnumerable<Package> Present => this.All.Where(p => p.PackageState == PackageState.Present);

        public IEnumerable<Package> Superseded => this.All.Where(p => p.PackageState == PackageState.Superseded);

        public IEnumerable<Package> Obsolete => this.All.Where(p => p.PackageState == PackageState.Obsolete);

        private Dictionary<string, PackageData> Data { get; }
    }
}
