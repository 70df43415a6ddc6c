/*
 * Takes part in the engine's plan phase: the Has methods decide a bundle, package or feature and
 * return true when they set the event args; the others follow the plan's begin and end.
 */
namespace Dormerio.Contracts
{
   using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

   public interface IPlanNative
   {
      bool HasPlanRelatedBundle(PlanRelatedBundleEventArgs e);

      bool HasPlanPackageBegin(PlanPackageBeginEventArgs e);

      bool HasPlanMsiFeature(PlanMsiFeatureEventArgs e);

      void PlanPackageComplete(PlanPackageCompleteEventArgs e);

      void PlanBegin(PlanBeginEventArgs e);

      void PlanComplete(PlanCompleteEventArgs e);
   }
}
