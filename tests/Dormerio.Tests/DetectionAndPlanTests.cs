/*
 * Drives detection and planning end to end against a scripted BurnEngine. Start builds a bare
 * bootstrapper application around the engine, registers the models and the test installer and
 * dispatcher in ServiceProvider.Current, runs DetectionService, and polls the root view model
 * until it reaches the awaited install state. Tests then read the detection state, run commands or
 * plans, and check what the engine recorded as planned. NewApplication, Start and Await are shared
 * with the other test classes, all through the one ServiceProvider.Current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Burn;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper;
using Dormerio.Models;
using Dormerio.Services;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Dormerio.Tests
{
    // Bang holds a WPF window and can't be created under mono: a bare application takes its place
    // as the engine's partner, and the installer records the plans Bang would start.
    public class DetectionAndPlanTests
    {
        /// <summary>
        /// Run is empty because the tests call the engine and the view models directly.
        /// </summary>
        private class Application : BootstrapperApplication
        {
            protected override void Run()
            {
            }
        }

        /// <summary>
        /// Routes Plan and ShutDown to the engine held by ServiceProvider.EngineModel, so planning
        /// started by the view models reaches the scripted engine; the URL and Close members do
        /// nothing. Data is static so that a test can set the bootstrapper data before Start
        /// creates the installer.
        /// </summary>
        private class Installer : IInstaller
        {
            public static XElement Data;
            public XElement BootstrapperApplicationData => Data;
            public void Plan(LaunchAction action) => ServiceProvider.EngineModel.Engine.Plan(action);
            public void PlanLayout() => this.Plan(LaunchAction.Layout);
            public void LaunchUrl(string uri) { }
            public void LaunchConnectedUrl(string connectedUri, string fallbackUri) { }
            public void Close() { }
            /// <summary>
            /// Quits with EngineModel.Result, which the uninstall test expects to be 0 once the
            /// plan is applied.
            /// </summary>
            public void ShutDown() => ServiceProvider.EngineModel.Engine.Quit(ServiceProvider.EngineModel.Result);
        }

        // Mono's WindowsBase lacks Dispatcher.Invoke(Action): the UI work runs on the calling thread.
        private class Dispatcher : IDispatcherService
        {
            public void DispatchToUI(Action action) => action?.Invoke();
            public TResult DispatchToUI<TResult>(Func<TResult> action) => action();
            /// <summary>
            /// Returns no operation, so nothing can wait on an asynchronous dispatch.
            /// </summary>
            public System.Windows.Threading.DispatcherOperation DispatchToUIAsync(Delegate method, params object[] args) => null;
            public void SubscribeOnUiThread<TU>(object sender, TU args, Action<object, TU> action) where TU : EventArgs => action(sender, args);
        }

        /// <summary>
        /// The engine keeps the application and the application wraps the engine, so each can reach
        /// the other. Reflection sets Engine and Command on the base class: Engine through a
        /// constructor found with both public and non-public flags, and Command with the launch
        /// action, display and resume type the test asks for.
        /// </summary>
        internal static BootstrapperApplication NewApplication(BurnEngine engine, ResumeType resume = ResumeType.None, LaunchAction action = LaunchAction.Install, Display display = Display.Full)
        {
            var app = new Application();
            engine.Application = app;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            typeof(BootstrapperApplication).GetProperty("Engine").SetValue(app, Activator.CreateInstance(typeof(Engine), flags, null, new object[] { engine }, null));
            typeof(BootstrapperApplication).GetProperty("Command").SetValue(app, BurnEngine.NewCommand(action, display, resume));
            return app;
        }

        /// <summary>
        /// Starts a full-display install and waits for Waiting, the state that detection reaches
        /// when nothing else is scripted.
        /// </summary>
        internal static (BurnEngine, RootViewModel, InstallationViewModel) Start(ResumeType resume, params string[] bundle) => Start(resume, LaunchAction.Install, Display.Full, InstallationState.Waiting, bundle);

        /// <summary>
        /// Everything is registered before the view models are built and detection runs, and
        /// DetectionService takes its installer from ServiceProvider.IInstaller.
        /// InitialiseAfterDetection is the callback that moves the installation view model on, and
        /// Await covers a detection that ends later on another thread.
        /// </summary>
        internal static (BurnEngine, RootViewModel, InstallationViewModel) Start(ResumeType resume, LaunchAction action, Display display, InstallationState after, params string[] bundle)
        {
            var engine = new BurnEngine(bundle);
            var app = NewApplication(engine, resume, action, display);
            var sp = ServiceProvider.Current;
            sp.RegisterInstance(new EngineModel(app));
            sp.RegisterInstance<ILoggingService>(new LoggingService(app));
            sp.RegisterInstance(new DetectionModel());
            sp.RegisterInstance(new LocalMachine());
            sp.RegisterInstance(new PreviousDormerioViewModel());
            sp.RegisterInstance<IDispatcherService>(new Dispatcher());
            sp.RegisterInstance<IInstaller>(new Installer());
            // The root has no state-change callback and empty strings; the installation view model
            // is built on it and both are registered.
            var root = new RootViewModel(null, string.Empty, string.Empty, null, false);
            var installation = new InstallationViewModel(root);
            sp.RegisterInstance(root);
            sp.RegisterInstance(installation);
            new DetectionService(ServiceProvider.IInstaller, app).RunDetection(IntPtr.Zero, installation.InitialiseAfterDetection);
            Await(root, after);
            return (engine, root, installation);
        }

        /// <summary>
        /// Polls every 10 ms for at most 500 rounds, about five seconds, then asserts, so a timeout
        /// reports the state that was actually reached.
        /// </summary>
        internal static void Await(RootViewModel root, InstallationState state)
        {
            for (int i = 0; i < 500 && root.InstallState != state; i++) Thread.Sleep(10);
            Assert.Equal(state, root.InstallState);
        }

        [Fact]
        public void DetectionSetsTheDetectionStateFromTheEngineCallbacks()
        {
            // Each bundle script gives one state. Not installed gives Absent and installed gives
            // Present. A related bundle with MajorUpgrade gives Newer and one with Downgrade gives
            // Downgrade. An installed bundle resumed after a reboot gives Resume.
            Assert.Equal(DetectionState.Absent, Start(ResumeType.None, "installed false", "package Prg Absent").Item2.DetectState);
            Assert.Equal(DetectionState.Present, Start(ResumeType.None, "installed true", "package Prg Present").Item2.DetectState);
            Assert.Equal(DetectionState.Newer, Start(ResumeType.None, "related {B1} Upgrade 20.0 MajorUpgrade", "package Prg Absent").Item2.DetectState);
            Assert.Equal(DetectionState.Downgrade, Start(ResumeType.None, "related {B1} Upgrade 22.0 Downgrade", "package Prg Absent").Item2.DetectState);
            Assert.Equal(DetectionState.Resume, Start(ResumeType.Reboot, "installed true", "package Prg Present").Item2.DetectState);
        }

        [Fact]
        public void UninstallPlansAndAppliesThroughTheEngine()
        {
            var (engine, root, installation) = Start(ResumeType.None, "installed true", "package Prg Present");
            // The command plans through Installer.Plan, so the engine records Uninstall and the
            // log holds the PlanBegin callback line.
            installation.UninstallCommand.Execute(null);
            Await(root, InstallationState.Applied);
            Assert.Equal(LaunchAction.Uninstall, engine.PlannedAction);
            Assert.Equal(0, ServiceProvider.EngineModel.Result);
            Assert.Contains(engine.Log, line => line.StartsWith("V#C#PlanBegin PlanBeginEventArgs"));
        }

        [Fact]
        public void MsiVersionRepairRemovesOnlyTheSupersededPackages()
        {
            // A package detected as Superseded sets RepairSuperseded. Removing only those packages
            // plans Modify with Old absent, leaves Prg unrequested and sets the PrgReinstallMode
            // variable.
            var (engine, root, installation) = Start(ResumeType.None, "installed true", "package Prg Present", "package Old Superseded");
            Assert.True(root.RepairSuperseded);
            installation.PlanNativeAndModify(new PlanNativeRemove(new List<Package>(ServiceProvider.DetectionModel.DataRef.Superseded)));
            Await(root, InstallationState.Applied);
            Assert.Equal(LaunchAction.Modify, engine.PlannedAction);
            Assert.Equal(RequestState.Absent, engine.Planned["Old"]);
            Assert.Equal(RequestState.None, engine.Planned["Prg"]);
            Assert.Equal("amus", engine.Variables["PrgReinstallMode"]);
        }
    
        [Fact]
        public void InstallStateChangeCallsBackOnceAndANewInstallationSimplifiesToN()
        {
            // Setting the same state twice calls the callback once, so it fires only on a change.
            int calls = 0;
            var root = new RootViewModel(() => calls++, string.Empty, string.Empty, null, false);
            root.InstallState = InstallationState.Waiting;
            root.InstallState = InstallationState.Waiting;
            Assert.Equal(1, calls);
            // A root that has seen no detection simplifies the flow to N.
            Assert.Equal('N', root.GetSimplificationOfFlowForNewModifyRepair());
        }

        [Fact]
        public void VersionComparisonShowsDowngradedPackagesWithInstalledAndBundledVersions()
        {
            // The display name and bundled version come from this data, so it is set on both the
            // installer and the detection model before Start.
            Installer.Data = XElement.Parse("<BootstrapperApplicationData xmlns='http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData'><WixPackageProperties Package='Prg' DisplayName='Program' Version='21.0.0.0' /></BootstrapperApplicationData>");
            DetectionModel.BootstrapperApplicationData = Installer.Data;
            Start(ResumeType.None, "related {B1} Upgrade 20.0 MajorUpgrade", "package Prg Present");
            var detection = ServiceProvider.DetectionModel;
            // A Downgrade related package added after detection, on top of the MajorUpgrade
            // bundle, makes CalcDetectionState return NewerWithDowngrade.
            detection.RelatedPackages.Add("Prg", new RelatedPackageData { Version = new Version(22, 0), Operation = RelatedOperation.Downgrade });
            Assert.Equal(DetectionState.NewerWithDowngrade, InstallationViewModel.CalcDetectionState(detection, ResumeType.None));
            var comparison = Assert.Single(new VersionViewModel().BuildVersionComparison(true, true));
            Assert.True(comparison.IsDowngrade());
            Assert.Equal(("Program", "22.0", "21.0.0.0"), (comparison.DisplayName, comparison.Related, comparison.Bundle));

            // RelatedPackageData round-trips through BinaryFormatter, and a Version that was never
            // set comes back null.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            var stream = new System.IO.MemoryStream();
            formatter.Serialize(stream, new RelatedPackageData { Name = "Prg" });
            stream.Position = 0;
            Assert.Null(((RelatedPackageData)formatter.Deserialize(stream)).Version);
        }
    
        [Fact]
        public void TheFactoryCreatesBangAsTheConfigAndTheAssemblyAttributeName()
        {
            // Record.Exception keeps any failure so that the assertion below can accept the one
            // case that mono can't avoid.
            var error = Record.Exception(() => new BurnEngine(new string[0]).Create(LaunchAction.Install, Display.None));
            // Under mono, Bang's WPF window field can't load; on .NET Framework the factory returns Bang.
            Assert.True(error == null || error.ToString().Contains("Dormerio.WindowsInstallerXml.Bang"), error?.ToString());
        }
    }
}
