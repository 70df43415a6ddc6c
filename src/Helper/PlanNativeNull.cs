/*
 * Implements IPlanNative with no effect: each of the three Has methods declines its event by
 * returning false, and the begin and complete notifications ignore their arguments.
 */
using Dormerio.Contracts;
using Dormerio.Models;

namespace Dormerio.Helper
{
    public class PlanNativeNull : IPlanNative
    {
        /// <summary>
        /// None of these methods touch the event arguments, so e.State keeps whatever value it
        /// arrived with.
        /// </summary>
        public bool HasPlanRelatedBundle(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanRelatedBundleEventArgs e)
        {
            return false;
        }

        public bool HasPlanPackageBegin(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanPackageBeginEventArgs e)
        {
            return false;
        }

        public bool HasPlanMsiFeature(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanMsiFeatureEventArgs e)
        {
            return false;
        }

        public void PlanPackageComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanPackageCompleteEventArgs e)
        {
        }

        public void PlanBegin(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanBeginEventArgs e)
        {
        }

        public void PlanComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs e)
        {
        }

    }
}
