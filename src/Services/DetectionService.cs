/*
 * Runs the bootstrapper engine's detect phase and fills the shared DetectionModel from its events.
 * RunDetection attaches the handlers, stores a continuation and starts detection. DetectBegin
 * resets the model and, when LocalMachine holds recorded data, seeds it from that record; the
 * bundle, package and feature handlers then prefer recorded data over what the engine reports.
 * Packages whose ids start with the prerequisite or .NET prefixes go to Prereq and always take
 * engine states. DetectComplete writes results back to LocalMachine, detaches the handlers and
 * runs the continuation on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dormerio.Contracts;
using Dormerio.Helper.PrettyException;
using Dormerio.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Xml.Linq;
using System.Reflection;

namespace Dormerio.Services
{
    /// <summary>
    /// detection proccess of bundle
    /// </summary>
    public class DetectionService : IDetectionService
    {
        /// <summary>
        /// key msi package.id, value version from BootstrapperApplicationData.wixpack.xml
        /// </summary>
        private readonly Dictionary<string, System.Version> packageVersionOfBootstrapperApplicationData;

        /// <summary>
        /// Supplies the BootstrapperApplicationData XML read by ReadBootstrapperApplicationData.
        /// </summary>
        private readonly IInstaller installer;

        private readonly BootstrapperApplication bootstrapper;

        private readonly EngineModel model;

        /// <summary>
        /// names of the packages recorded on the local machine
        /// </summary>
        private HashSet<string> localMachinePackage;

        /// <summary>
        /// called when the detection has completed
        /// </summary>
        private Action<object, DetectCompleteEventArgs> continueWith;

        public DetectionService(IInstaller installer, BootstrapperApplication bootstrapper)
        {
            this.installer = installer;
            this.bootstrapper = bootstrapper;

            // EngineModel is resolved once here, while LoggingService is looked up again on each
            // access.
            this.model = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);

            // Stays null until a DetectBegin finds recorded LocalMachine data. DetectMsiFeature
            // treats null as meaning engine states apply.
            this.localMachinePackage = null;
            // Left empty here; DetectRelatedMsiPackage fills it on first use.
            this.packageVersionOfBootstrapperApplicationData = new Dictionary<string, System.Version>();
        }

        private IInstaller Installer { get { return this.installer; } }

        private BootstrapperApplication Bootstrapper { get { return this.bootstrapper; } }

        /// <summary>
        /// LoggingService Attribute
        /// </summary>
        private ILoggingService LoggingService
        {
            get { return ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception); }
        }

        private DetectionModel DetectionModel
        {
            get { return ServiceProvider.Current.GetService<DetectionModel>(ErrorAction.Exception); }
        }

        /// <summary>
        /// DetectionService tasks
        /// </summary>
        public void RunDetection(IntPtr wnd, Action<object, DetectCompleteEventArgs> continueWith)
        {
            // SubscribeEvents detaches every handler before attaching, so repeated runs never
            // leave a handler attached twice.
            this.SubscribeEvents();

            // The continuation is stored before Detect starts so that DetectComplete finds it. A
            // later RunDetection replaces it.
            this.continueWith = continueWith;

            // The engine raises the detect events in response to this call, so the handlers must
            // already be attached.
            this.Bootstrapper.Engine.Detect(wnd);
        }


        private void SubscribeEvents()
        {
            this.UnsubscribeEvents();

            this.Bootstrapper.DetectBegin += this.DetectBegin;
            this.Bootstrapper.DetectComplete += this.DetectComplete;
            this.Bootstrapper.DetectRelatedBundle += this.DetectRelatedBundle;
            this.Bootstrapper.DetectRelatedMsiPackage += this.DetectRelatedMsiPackage;
            this.Bootstrapper.DetectMsiFeature += this.DetectMsiFeature;
            this.Bootstrapper.DetectPackageBegin += this.DetectPackageBegin;
            this.Bootstrapper.DetectPackageComplete += this.DetectPackageComplete;
        }

        private void UnsubscribeEvents()
        {
            this.Bootstrapper.DetectBegin -= this.DetectBegin;
            this.Bootstrapper.DetectComplete -= this.DetectComplete;
            this.Bootstrapper.DetectRelatedBundle -= this.DetectRelatedBundle;
            this.Bootstrapper.DetectRelatedMsiPackage -= this.DetectRelatedMsiPackage;
            this.Bootstrapper.DetectMsiFeature -= this.DetectMsiFeature;
            this.Bootstrapper.DetectPackageBegin -= this.DetectPackageBegin;
            this.Bootstrapper.DetectPackageComplete -= this.DetectPackageComplete;
        }

        /// <summary>
        /// Sent when the engine has determined the packages to detect.
        /// </summary>
        /// <param name="sender">The sending BootstrapperApplication.</param>
        /// <param name="e">EventArgs used for the DetectBegin event.</param>
        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            this.LoggingService?.LogContent(e);

            // Clear removes the results of any earlier run before this run's events add to Data,
            // Prereq and the related collections.
            ServiceProvider.DetectionModel.Clear();
            LocalMachine lm = ServiceProvider.LocalMachine;
            // ArpReference holds an earlier outcome. A value of -1 forces not installed, 1 forces
            // installed, 0 takes the engine's e.Installed, and any other value leaves whatever
            // Clear set. DetectComplete stores 1 or -1, so after one completed detection, later
            // runs reuse that result.
            switch (lm.ArpReference)
            {
                case -1:
                    ServiceProvider.DetectionModel.SetIsInstalled(false);
                    break;

                case 0:
                    ServiceProvider.DetectionModel.SetIsInstalled(e.Installed);
                    break;

                case 1:
                    ServiceProvider.DetectionModel.SetIsInstalled(true);
                    break;

                default:
                    // do noting
                    break;
            }

            // The flag is reset on each run; DetectPackageBegin sets it again when the
            // _PRQ_Failure package is seen.
            ServiceProvider.DetectionModel.SetHasFailureTest(false);

            if (lm.HasData)
            {
                // This name set later decides Present or Absent in DetectPackageComplete and Local
                // or Absent features in DetectMsiFeature.
                this.localMachinePackage = lm.WixPackageFeature.Select(p => p.Name).ToHashSet();

                // With recorded data, the upgrade bundle, detected bundles and related MSI
                // packages come from the record. The matching engine handlers then add nothing,
                // because HasData is true.
                if (lm.WixBundleUpgrade != null)
                {
                    ServiceProvider.DetectionModel.BundleFromUpdate = lm.WixBundleUpgrade;
                }

                foreach (var item in lm.WixBundleDetect)
                {
                    ServiceProvider.DetectionModel.BundlePreviousDormerio.Add(item);
                }

                foreach (var item in lm.WixMsiPackageRelated)
                {
                    /// add package in localmachine
                    ServiceProvider.DetectionModel.RelatedPackages.Add(item.Name, item);
                }
            }
        }

        /// <summary>
        /// Sent when a related bundle is detected for this bundle.
        /// </summary>
        /// <param name="sender">The sending BootstrapperApplication.</param>
        /// <param name="e">EventArgs used for the DetectRelatedBundle event.</param>
        private void DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            this.LoggingService?.LogContent(e);


            LocalMachine lm = ServiceProvider.LocalMachine;
            // Only Upgrade and Detect relations are used, and only without recorded data, because
            // otherwise DetectBegin already copied them. Detect relations are further limited to
            // per-machine bundles.
            switch (e.RelationType)
            {
                case RelationType.Upgrade:
                    /// add bundle in localmachine
                    if (lm.HasData == false)
                    {
                        ServiceProvider.DetectionModel.BundleFromUpdate = new RelatedBundleInformation(e);
                    }
                    break;

                case RelationType.Detect:
                    /// add bundle in localmachine
                    if (e.PerMachine)
                    {
                        if (lm.HasData == false)
                        {
                            ServiceProvider.DetectionModel.BundlePreviousDormerio.Add(new RelatedBundleInformation(e));
                        }
                    }
                    break;

                default:
                    // do noting
                    break;
            }
        }

        /// <summary>
        /// Sent when a package is being detected.
        /// </summary>
        /// <param name="sender">The sending BootstrapperApplication.</param>
        /// <param name="e">EventArgs used for the DetectPackageBegin event.</param>
        private void DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            // This exact id flags the failure-test package, which is still stored below like any
            // other package.
            if (e.PackageId == "_PRQ_Failure")
            {
                ServiceProvider.DetectionModel.SetHasFailureTest(true);
            }

            // Ids starting with either prefix go to Prereq and all others to Data.
            // DetectMsiFeature and DetectPackageComplete index these dictionaries by the same id
            // with the same test, so they depend on the entry made here for that package.
            if (!e.PackageId.StartsWith(DetectionModel.PrerequisitePrefix) && !e.PackageId.StartsWith(DetectionModel.NetFxPrefix))
            {
                ServiceProvider.DetectionModel.Data.Add(e.PackageId, new PackageData());
            }
            else
            {
                ServiceProvider.DetectionModel.Prereq.Add(e.PackageId, new PackageData());
            }
        }

        private void DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            RelatedPackageData relatedpackage = new RelatedPackageData(e);

            /// version from BootstrapperApplicationData.wixpack.xml
            if (this.packageVersionOfBootstrapperApplicationData.Count == 0)
            {
                // The version table is read when the first related package arrives. If the XML
                // yields no entries, it is read again on the next one.
                this.ReadBootstrapperApplicationData();
            }

            if (relatedpackage.Operation == RelatedOperation.MajorUpgrade && this.packageVersionOfBootstrapperApplicationData.ContainsKey(e.PackageId))
            {
                System.Version versionInBootstrapperApplicationData = this.packageVersionOfBootstrapperApplicationData[e.PackageId];
                if (versionInBootstrapperApplicationData.CompareTo(e.Version) < 0)
                {
                    relatedpackage.Operation = RelatedOperation.Downgrade;
                }
            }

            // Without recorded data, the related package is stored by package id and its product
            // code is measured on LocalMachine. With recorded data, RelatedPackages already came
            // from DetectBegin, so the result computed above is not stored.
            if (ServiceProvider.LocalMachine.HasData == false)
            {
                /// add package in localmachine
                ServiceProvider.DetectionModel.RelatedPackages.Add(e.PackageId, relatedpackage);

                ServiceProvider.LocalMachine.MeasureProductCode(e.ProductCode);
            }
        }

        private void DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
        {
            if (!e.PackageId.StartsWith(DetectionModel.PrerequisitePrefix) && !e.PackageId.StartsWith(DetectionModel.NetFxPrefix))
            {
                if (this.localMachinePackage != null)
                {
                    LocalMachine lm = ServiceProvider.LocalMachine;

                    // With recorded data, a feature is Local only when this package's recorded
                    // feature map contains its id; the recorded state value is not read. A package
                    // missing from the record falls back to an empty map, so all its features
                    // become Absent.
                    var featureStates = lm.WixPackageFeature.FirstOrDefault(p => p.Name == e.PackageId)?.FeatureStates ?? new Dictionary<string, FeatureState>();

                    ServiceProvider.DetectionModel.Data[e.PackageId].FeatureStates.Add(e.FeatureId, featureStates.ContainsKey(e.FeatureId) ? FeatureState.Local : FeatureState.Absent);
                }
                else
                {
                    // Without recorded data, the engine's own feature state is taken.
                    ServiceProvider.DetectionModel.Data[e.PackageId].FeatureStates.Add(e.FeatureId, e.State);
                }
            }
            else
            {
                // Prerequisite and .NET packages keep the engine's state whether or not recorded
                // data exists.
                ServiceProvider.DetectionModel.Prereq[e.PackageId].FeatureStates.Add(e.FeatureId, e.State);
            }
        }

        private void DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            LocalMachine lm = ServiceProvider.LocalMachine;

            if (!e.PackageId.StartsWith(DetectionModel.PrerequisitePrefix) && !e.PackageId.StartsWith(DetectionModel.NetFxPrefix))
            {
                if (lm.HasData)
                {
                    // Recorded data decides presence by name only: a package named in the record
                    // is Present and any other is Absent, regardless of e.State. DetectBegin set
                    // localMachinePackage under the same HasData test.
                    ServiceProvider.DetectionModel.Data[e.PackageId].PackageState = this.localMachinePackage.Contains(e.PackageId) ? PackageState.Present : PackageState.Absent;
                }
                else
                {
                    ServiceProvider.DetectionModel.Data[e.PackageId].PackageState = e.State;
                }
            }
            else
            {
                ServiceProvider.DetectionModel.Prereq[e.PackageId].PackageState = e.State;
            }
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            try
            {
                LocalMachine lm = ServiceProvider.LocalMachine;

                // Storing 1 or -1 makes the next DetectBegin use this result instead of the
                // engine's Installed flag.
                lm.ArpReference = ServiceProvider.DetectionModel.IsInstalled ? 1 : -1;
                // The present packages from DataRef, the update bundle, the related packages and
                // the previous bundles are written back to LocalMachine.
                lm.SetupPresentPackage(ServiceProvider.DetectionModel.DataRef.Present);
                lm.SaveUpdateBundle(ServiceProvider.DetectionModel.BundleFromUpdate);
                lm.SaveRelatedPackage(ServiceProvider.DetectionModel.RelatedPackages.Values);
                lm.SaveUpgradeBundle(ServiceProvider.DetectionModel.BundlePreviousDormerio);

                _ = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
                // Handlers are detached before the continuation runs, so later engine events do
                // not reach them until RunDetection attaches them again.
                this.UnsubscribeEvents();

                IDispatcherService dispatcherService = ServiceProvider.Current.GetService<IDispatcherService>(ErrorAction.Exception);
                // The continuation runs through the dispatcher on the UI thread, with this service
                // as sender and the engine's arguments.
                dispatcherService.DispatchToUI(() =>
                {
                    this.continueWith?.Invoke(this, e);
                });
            }
            catch (Exception ex)
            {
                // If any step above throws, the error is logged and the continuation is not
                // invoked. Handlers stay attached when the failure happens before
                // UnsubscribeEvents.
                ILoggingService logger = ServiceProvider.ILoggingService;
                logger.Log(LogLevel.Error, MethodBase.GetCurrentMethod(), "Lookup." + ex.ToPrettyString(), "#L#");
            }
        }

        // Fill the dictionary <packageId, version> with the attribute <WixPackageProperties> in BootstrapperApplicationData.wixpack.xml
        private void ReadBootstrapperApplicationData()
        {
            // Without BootstrapperApplicationData the table stays empty, and no major upgrade is
            // turned into a downgrade.
            if (Installer.BootstrapperApplicationData != null)
            {
                XElement xe = Installer.BootstrapperApplicationData;
                // Elements are matched only in the WiX 2010 BootstrapperApplicationData namespace;
                // same-named elements outside it are not found.
                XNamespace xn = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

                // get the elements into xml of node <BootstrapperApplicationData >
                var nodes = xe.Descendants(xn + "WixPackageProperties");
                foreach (var n in nodes)
                {
                    // query records which attribute was being read: it is empty while reading
                    // Package and set to Version afterwards. Both values are attached to the
                    // exception data for the log.
                    string query = string.Empty;
                    string packageId = string.Empty;
                    try
                    {
                        // msi packageId =  key
                        packageId = n.Attribute("Package").Value;

                        // version  = value
                        query = "Version";
                        // A missing attribute, an unparsable version or a duplicate Package id
                        // throws here. The element is then logged and skipped, and reading goes on
                        // with the next one.
                        this.packageVersionOfBootstrapperApplicationData.Add(packageId, System.Version.Parse(n.Attribute(query).Value));
                    }
                    catch (Exception ex)
                    {
                        ex.Data.Add("query", query);
                        ex.Data.Add("packageId", packageId);

                        ILoggingService logger = ServiceProvider.ILoggingService;
                        logger.Log(LogLevel.Error, MethodBase.GetCurrentMethod(), "Lookup." + ex.ToPrettyString(), "#L#");
                    }
                }
            }
        }
    }
}
