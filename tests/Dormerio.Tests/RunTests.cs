/*
 * Drives the bootstrapper application through a scripted test Burn engine from detection to Quit.
 * The string lines passed to Start set up the engine: installed state, package state, related
 * bundles, variables, a forced failure at Detect, Plan or Apply, or a restart request. Each test
 * reads results back from the engine (planned action, exit code, apply result, planned package
 * states) and from the shared ServiceProvider. View models a run needs are registered before their
 * commands are executed and cleared with a null registration afterwards, because later tests share
 * the same provider.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Burn;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Dormerio.Tests
{
    // Runs from detection to Quit, joined as Bang.Run joins them; the test installer's ShutDown quits with the result as Run does.
    // Installing by options needs FeatureViewModel, whose selection calls WPF: only uninstall, layout and plan files run here.
    public class RunTests
    {
        /// <summary>
        /// unchecked is needed because both HRESULTs are above int.MaxValue; the names give the
        /// Windows Installer meaning of each.
        /// </summary>
        private const int UserExit = unchecked((int)0x80070642);
        private const int InstallFailure = unchecked((int)0x80070643);

        /// <summary>
        /// Takes only the engine from the tuple Start returns and fails the test if Quit does not
        /// arrive within five seconds.
        /// </summary>
        private static BurnEngine RunToQuit(LaunchAction action, Display display, InstallationState after, params string[] bundle)
        {
            var engine = DetectionAndPlanTests.Start(ResumeType.None, action, display, after, bundle).Item1;
            Assert.True(engine.WaitForQuit(5000));
            return engine;
        }

        [Fact]
        public void PassiveAndSilentRunsPlanTheCommandAndQuitWithTheResult()
        {
            // Every pair of passive or silent display and uninstall or layout action is run
            // against an installed product.
            foreach (var display in new[] { Display.Passive, Display.None })
            {
                foreach (var action in new[] { LaunchAction.Uninstall, LaunchAction.Layout })
                {
                    var engine = RunToQuit(action, display, InstallationState.Applied, "installed true", "package Prg Present");
                    // Comparing one tuple checks both values with a single assert. .Value throws
                    // if the run never planned or never quit.
                    Assert.Equal((action, 0), (engine.PlannedAction.Value, engine.ExitCode.Value));
                }
            }

            // A failure scripted at Plan and one scripted at Apply both end with the failure code
            // as the exit code.
            Assert.Equal(InstallFailure, RunToQuit(LaunchAction.Uninstall, Display.None, InstallationState.Failed, "installed true", "package Prg Present", "fail Plan 0x80070643").ExitCode);
            Assert.Equal(InstallFailure, RunToQuit(LaunchAction.Uninstall, Display.Passive, InstallationState.Failed, "installed true", "package Prg Present", "fail Apply 0x80070643").ExitCode);
        }

        [Fact]
        public void FailedDetectionQuitsWithItsStatusEvenWithTheFullUi()
        {
            // With the full UI a failed detection still quits, and a null PlannedAction shows that
            // planning never began.
            var engine = RunToQuit(LaunchAction.Install, Display.Full, InstallationState.Failed, "installed false", "package Prg Absent", "fail Detect 0x80070643");
            Assert.Equal(InstallFailure, engine.ExitCode);
            Assert.Null(engine.PlannedAction);
        }

        [Fact]
        public void CancelDuringTheApplyEndsWithUserExitAndTryAgainAppliesAnew()
        {
            // This overload of Start returns the engine, the root view model and the installation
            // view model.
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed true", "package Prg Present");
            ServiceProvider.Current.RegisterInstance(new ProgressViewModel(root));
            // Cancelling from inside ApplyBegin makes the cancel land while the apply runs, so the
            // run fails with the user-exit code.
            EventHandler<ApplyBeginEventArgs> cancel = (s, e) => root.CancelCommand.Execute(null);
            ServiceProvider.EngineModel.Bootstrapper.ApplyBegin += cancel;
            installation.UninstallCommand.Execute(null);
            DetectionAndPlanTests.Await(root, InstallationState.Failed);
            Assert.Equal(UserExit, ServiceProvider.EngineModel.Result);

            // The handler is detached so the second uninstall is not cancelled as well.
            ServiceProvider.EngineModel.Bootstrapper.ApplyBegin -= cancel;
            // Try again resets the run, then shows the flow's first page, a WPF view that mono can't load.
            Assert.NotNull(Record.Exception(() => installation.TryAgainCommand.Execute(null)));
            // Canceled is false even though the command threw, so the reset happened before the
            // page load failed.
            Assert.False(root.Canceled);
            installation.UninstallCommand.Execute(null);
            DetectionAndPlanTests.Await(root, InstallationState.Applied);
            Assert.Equal(0, ServiceProvider.EngineModel.Result);
        }

        [Fact]
        public void RestartAskedByTheEngineIsAnsweredWithoutUiUnlessTheCommandForbidsIt()
        {
            // "restart required" makes the engine ask for a restart. With no UI the request is
            // answered by itself, and ApplyComplete returns Restart.
            var engine = RunToQuit(LaunchAction.Uninstall, Display.None, InstallationState.Applied, "installed true", "package Prg Present", "restart required");
            Assert.Equal(Result.Restart, engine.ApplyCompleteResult);
            Assert.True(ServiceProvider.InstallationViewModel.RestartRequested);
            // Without that script line the same uninstall does not end with Restart.
            Assert.NotEqual(Result.Restart, RunToQuit(LaunchAction.Uninstall, Display.None, InstallationState.Applied, "installed true", "package Prg Present").ApplyCompleteResult);
        }

        [Fact]
        public void PlanPropertiesAreEngineVariablesAtTheApplyAndItsAllNewIsWrittenAfterIt()
        {
            // A fresh temporary folder stands in for both plan paths, so the written Its_All.New
            // can be found and deleted afterwards.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed true", "package Prg Present",
                "variable BuildTag T", "variable BuildVersion 21.0", "variable BuildName Dormerio");
            string atApply = null;
            // Reads the variable at the moment the apply begins, to show that the plan's property
            // is set on the engine before the apply.
            ServiceProvider.EngineModel.Bootstrapper.ApplyBegin += (s, e) => atApply = engine.Variables["DefaultCountry"];
            // The INI text launches Modify, points Path*PDat and Path*NetInDormerio at the folder,
            // sets DefaultCountry=deu and repairs the present Prg package.
            installation.RunPlanByMultiPass(Plan.ReadIniFromText($"[Root]\nLaunch=Modify\nPath*PDat={folder}\nPath*NetInDormerio={folder}\n"
                + "[Properties]\nDefaultCountry=deu\n[Collection_Prg]\nCountry=Empty\nApplyPresent=Repair\n"));
            DetectionAndPlanTests.Await(root, InstallationState.Applied);

            Assert.Equal("deu", atApply);
            // tag=T matches the BuildTag variable given to Start, so the file carries the run's
            // build data.
            var itsAllNew = File.ReadAllLines(Path.Combine(folder, "Its_All.New"));
            Assert.Contains("[CurrentDormerio]", itsAllNew);
            Assert.Contains("tag=T", itsAllNew);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpgradePlanCarriesTheEarlierTypeAndBundleAndPlansThatBundleAbsent()
        {
            // The related-bundle line scripts an earlier bundle {B1} at version 20.0 next to an
            // absent package.
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed false", "related {B1} Detect 20.0 None", "package Prg Absent");
            ServiceProvider.Current.RegisterInstance(new PreviousDormerioViewModel());
            // Choosing Upgrade on the root changes the plan model that the previous-installation
            // view model builds.
            root.UpgradeViewRadio = UpgradeOption.Upgrade;
            var plan = Plan.ReadPlanModel(ServiceProvider.PreviousDormerioViewModel.PlanModel);
            // The upgrade plan has type UPD, no copy and the earlier bundle's id.
            Assert.Equal(("UPD", "NO", "{B1}"), (plan.Setup["Type"], plan.Setup["WithCopy"], plan.PreviousDormerio["BundleId"]));

            installation.RunPlanByMultiPass(plan);
            DetectionAndPlanTests.Await(root, InstallationState.Applied);
            // Running the plan asks the engine to remove the earlier bundle.
            Assert.Equal(RequestState.Absent, engine.Planned["{B1}"]);
        }

        [Fact]
        public void WithoutAnEarlierInstallationOrAnyPageTheRunIsANewInstallation()
        {
            // With nothing installed, detection alone leaves the radio on NewInstallation.
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed false", "package Prg Absent");
            Assert.Equal(UpgradeOption.NewInstallation, root.UpgradeViewRadio);
            // The central path set in the initializer is kept as given. The null registration then
            // removes the view model for the runs below.
            var path = new PathViewModel { CentralPath = "/data/central" };
            ServiceProvider.Current.RegisterInstance(path);
            Assert.Equal("/data/central", path.CentralPath);
            ServiceProvider.Current.RegisterInstance<PathViewModel>(null);

            // An earlier installation is left to the upgrade page, which a passive run doesn't show.
            var earlier = new Dormerio.Models.PreviousDormerio.ReadTracesOfAnInstallation(new System.Collections.Generic.Dictionary<string, string> { { Dormerio.Services.PreviousDormerio.ReadUpgradeH.Version, "2023" }, { Dormerio.Services.PreviousDormerio.ReadUpgradeH.BuildTag, "T" } }, false);
            // The private isInstalled field is set to 1 so these traces count as an installation
            // without a real one on disk.
            earlier.GetType().GetField("isInstalled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(earlier, 1);
            foreach (var display in new[] { Display.Full, Display.Passive })
            {
                (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, LaunchAction.Uninstall, display, display == Display.Full ? InstallationState.Waiting : InstallationState.Applied, "installed false", "package Prg Absent");
                ServiceProvider.LocalMachine.AllPrevious.Add(earlier);
                // The radio is reset to None so the assert sees only what InitialiseAfterDetection
                // chooses.
                root.UpgradeViewRadio = UpgradeOption.None;
                installation.InitialiseAfterDetection(null, new DetectCompleteEventArgs(0));
                // With the full UI the choice stays None for the upgrade page to make; passive
                // picks NewInstallation.
                Assert.Equal(display == Display.Full ? UpgradeOption.None : UpgradeOption.NewInstallation, root.UpgradeViewRadio);
                DetectionAndPlanTests.Await(root, display == Display.Full ? InstallationState.Waiting : InstallationState.Applied);
            }
        }

        [Fact]
        public void FailedApplyEndsThePatchInstallersPipeWithTheErrorAndQuit()
        {
            // A unique pipe name keeps this run apart from any other pipe of the same kind.
            var name = "dormerio-test-" + Guid.NewGuid().ToString("N");
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed true", "package Prg Present",
                "variable PatchInstallerPipe " + name, "fail Apply 0x80070643");
            // The registration runs on its own task, and the test waits for it only after the
            // client has connected to the named pipe.
            var progress = Task.Run(() => ServiceProvider.Current.RegisterInstance(new ProgressViewModel(root)));
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.In))
            {
                client.Connect(10000);
                Assert.True(progress.Wait(10000));
                installation.UninstallCommand.Execute(null);
                // The pipe carries UTF-16 text, one message per line.
                using (var reader = new StreamReader(client, Encoding.Unicode))
                {
                    // The failed apply sends an ERROR line with the HRESULT in hex, then QUIT.
                    Assert.Equal("ERROR:Installation failed (0x80070643)", reader.ReadLine());
                    Assert.Equal("QUIT", reader.ReadLine());
                }
            }

            ServiceProvider.Current.RegisterInstance<ProgressViewModel>(null);
        }

        [Fact]
        public void ContinueHandsThePickedDescriptionToTheStepsCommand()
        {
            // The flows' steps name WPF views, which mono can't load: only a step with its own command runs here.
            object picked = null;
            // The root is built with nulls and empty strings because only its Continue command is
            // used.
            var root = new RootViewModel(null, string.Empty, string.Empty, null, false);
            // The step's type is plain object, and its command records whatever parameter it
            // receives.
            root.CurrentStep = new FlowStep(typeof(object), null, new Microsoft.Tools.WindowsInstallerXml.UX.RelayCommand(param => picked = param));
            // Continue passes its own parameter on to the current step's command unchanged.
            root.ContinueCommand.Execute(FlowDescription.UpgradeKeep);
            Assert.Equal(FlowDescription.UpgradeKeep, picked);
        }

        [Fact]
        public void ClosingWithStartTickedLaunchesTheProgramInTheInstallPath()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var marker = Path.Combine(folder, "started.txt");
            // The shell script named like the program appends to the marker file when it runs.
            // chmod makes it executable.
            File.WriteAllText(Path.Combine(folder, "Dormerio_12.exe"), "#!/bin/sh\necho program >> " + marker + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "Dormerio_12.exe")).WaitForExit();
            var installation = DetectionAndPlanTests.Start(ResumeType.None, "installed false", "package Prg Absent").Item3;
            // The install path is registered after Start so Close finds the folder that holds the
            // script.
            ServiceProvider.Current.RegisterInstance(new PathViewModel { InstallPath = folder });

            installation.StartProgramOnClose = true;
            installation.CloseCommand.Execute(null);
            // The program starts asynchronously, so the marker is polled for up to 500 × 10 ms = 5
            // s.
            for (int i = 0; i < 500 && !File.Exists(marker); i++) Thread.Sleep(10);
            Assert.True(File.Exists(marker));
            ServiceProvider.Current.RegisterInstance<PathViewModel>(null);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LogsOfTheBundleAndItsPackagesAreZippedForTheResultPage()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // WixBundleLog points at Setup.log. Setup_000_Prg.log carries the same prefix and
            // belongs to the bundle's logs, while Other.log does not.
            var log = Path.Combine(folder, "Setup.log");
            File.WriteAllText(log, "bundle");
            File.WriteAllText(Path.Combine(folder, "Setup_000_Prg.log"), "package");
            File.WriteAllText(Path.Combine(folder, "Other.log"), "other");
            var installation = DetectionAndPlanTests.Start(ResumeType.None, "installed true", "package Prg Present", "variable WixBundleLog " + log).Item3;
            // A build configuration and DormerioServices are registered before ZipLogs is called.
            BuildConfigurationTests.Write("T", "WibuVersion=7");
            ServiceProvider.Current.RegisterInstance(new DormerioServices());

            var zip = installation.ZipLogs();
            using (var archive = ZipFile.OpenRead(zip))
            {
                // The entries are sorted because only the set of names is asserted, not their
                // order.
                Assert.Equal(new[] { "Setup.log", "Setup_000_Prg.log" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }

            File.Delete(zip);
            Directory.Delete(folder, true);
        }
    }
}
