/*
 * Reads what a previous installation of a bundle recorded as region, country and feature lists,
 * and turns those records into setting flags. GetPackagesByBundle asks the local machine for the
 * provider's dependencies, picks uuids from them, and maps each uuid to a region, country and
 * feature-list triple, wrapping each triple in an instance. BuildSettings then scans such
 * instances and collects "Feature." and "Vendor." flags, each at most once.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Services;
using Dormerio.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dormerio.Models
{
    [DebuggerDisplay("{DebuggerDisplay,nq} ")]
    public class PreviousDormerioReadFeaturesOfAnInstallation
    {
        private readonly Region region;
        private readonly string country;
        /// <summary>
        /// The constructor stores the list reference it is given, so later changes to that list
        /// show through Features.
        /// </summary>
        private readonly List<string> features;

        public PreviousDormerioReadFeaturesOfAnInstallation(Region r, string c, List<string> f)
        {
            region = r;
            country = c;
            features = f;
        }

        public Region Region => region;
        public string Country => country;
        public List<string> Features => features;

        private string DebuggerDisplay
        {
            get
            {
                var result = "Region:" + region.ToString();
                // An empty country is shown as "---" so the display still marks the slot.
                if(country.Length == 0)
                    result += " Country:---";
                else
                    result += " Country:" + country;
                result += " Feature:" + Features.Count.ToString();
                return result;
            }
        }

        public static List<PreviousDormerioReadFeaturesOfAnInstallation> GetPackagesByBundle(string bundleId)
        {
            var lm = ServiceProvider.LocalMachine;

            //could take a while
            var dependenciesOfProvider = lm.MeasureProvider(bundleId);
            var uuids = BundleService.SelectUuidFromDependency(dependenciesOfProvider);
            var data = BundleService.GetRegionCountryFeaturesFromUuid(uuids, BundleService.SplitProductName);
            // With the null-conditional, a null result gives a null count, and comparing null with
            // 0 is false, so this branch runs only for a non-empty list.
            if (data?.Count > 0)
            {
                var result = new List<PreviousDormerioReadFeaturesOfAnInstallation>();
                foreach (var item in data)
                {
                    var features = new PreviousDormerioReadFeaturesOfAnInstallation(item.Item1, item.Item2, item.Item3);
                    result.Add(features);
                }
                return result;
            }

            // Both a null and an empty lookup end here, so callers always get a list and never
            // null.
            return new List<PreviousDormerioReadFeaturesOfAnInstallation>();
        }

        /// <summary>
        /// Reading current MSI but apply feature translations from ProductCatalog json about feature id and display name(s).
        /// That doesnt work for texture files
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static List<string> BuildSettings(List<PreviousDormerioReadFeaturesOfAnInstallation> input)
        {
            // A set, so a flag matched by several items or features is returned only once.
            var customFlags = new HashSet<string>();
            // The vendor headings are turned into strings so that "Mod." feature names can be
            // matched against them by text.
            var ignoreVendorToken = FeatureViewModel.GetItemsFromHeading(UserOption.Vendor);
            var vendorsSet = new HashSet<string>();
            foreach (var item in ignoreVendorToken)
                vendorsSet.Add(item.ToString());

            foreach (var item in input)
            {
                if (item.Region == Region.Tex)
                {
                    // Texture files are flagged only when a Tex item holds more than one feature;
                    // an item with one feature adds nothing.
                    if (item.Features.Count > 1)
                        customFlags.Add($"Feature.{UserOption.TextureFiles.ToString()}");
                }
                if (item.Region == Region.Pcc)
                {
                    // Counts features starting with "hlp" in any case, apart from "hlp.000" (also
                    // in upper case, because of ToLower). For example, ["hlp.000", "hlp.001"] has
                    // one match and adds the HelpFiles flag, while ["hlp.000"] alone adds nothing.
                    if (item.Features.Count(f => f.ToLower() != "hlp.000" && f.StartsWith(value: "hlp", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        customFlags.Add($"Feature.{UserOption.HelpFiles.ToString()}");
                }
                if (item.Region == Region.Mod)
                {
                    foreach (var mod in item.Features)
                    {
                        if (mod.StartsWith("Mod."))
                        {
                            // Substring(4) removes the four-character "Mod." prefix, so "Mod.Abc"
                            // gives "Abc". That becomes "Vendor.Abc" only if "Abc" is a known
                            // vendor token.
                            var derivedFullToken = mod.Substring(4);
                            if (vendorsSet.Contains(derivedFullToken))
                                customFlags.Add("Vendor." + derivedFullToken);
                        }
                    }
                }

            }

            // The list follows the hash set's enumeration order, which is not guaranteed to match
            // the order in which flags were added.
            var result = customFlags.ToList();
            return result;
        }
    }//endof class

}//endof namespace Dormerio.Models
