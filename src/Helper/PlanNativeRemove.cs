/*
 * During planning, requests removal of any package listed as superseded and gives every other
 * package no requested state, then applies the stored feature states of the matched package.
 * HasPlanPackageBegin stores the match in a field that HasPlanMsiFeature reads and
 * PlanPackageComplete clears, so feature calls rely on arriving between the begin and the complete
 * of the same package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormerio.Contracts;
using Dormerio.Models;

namespace Dormerio.Helper
{
    public class PlanNativeRemove : IPlanNative
    {
        List<Package> supersededPackages;

        /// <summary>
        /// The package currently being planned, or null when that package is not superseded or no
        /// package is in progress.
        /// </summary>
        Package       package;

        public PlanNativeRemove(List<Package> supersededPackages) {
            this.supersededPackages =  supersededPackages ?? throw new ArgumentNullException(nameof(supersededPackages));
            package                 =  null;
        }

        public bool HasPlanRelatedBundle(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanRelatedBundleEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Matches Name against PackageId and takes the first entry on duplicates. It returns true
        /// for every package and sets the engine variable named after the package id for matched
        /// and unmatched packages alike.
        /// </summary>
        public bool HasPlanPackageBegin(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanPackageBeginEventArgs e)
        {
            package = supersededPackages.FirstOrDefault(p => p.Name == e.PackageId);
            if (package != null) {
                e.State = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
            }
            else {
                e.State = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.None;
            }

            string name    = e.PackageId + "ReinstallMode";
            string reinstallMode = "amus";

            ServiceProvider.EngineModel.SetEngineVariable(name, reinstallMode);
            return true;
        }

        public void PlanPackageComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanPackageCompleteEventArgs e)
        {
            package = null;
        }

        public bool HasPlanMsiFeature(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanMsiFeatureEventArgs e)
        {
            Microsoft.Tools.WindowsInstallerXml.Bootstrapper.FeatureState      state;
            // Features missing from FeatureStates, or any feature while no package is matched,
            // return false and keep their incoming state.
            if (package != null && package.FeatureStates.TryGetValue(e.FeatureId, out state)) {
                // A package left over from a begin with a different id throws here instead of
                // applying another package's feature states.
                if (package.Name != e.PackageId) {
                    throw new InvalidOperationException("Package name " + package.Name + " and Plan " + e.PackageId + " does not match.");
                }

                e.State = state;
                return true;
            }
            return false;
        }

        public void PlanBegin(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanBeginEventArgs e)
        {
        }

        public void PlanComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs e)
        {
        }
    }
}
