/*
 * Carries a Burn bundle from the end of detection through planning to the end of apply.
 * InitialiseAfterDetection sets the detection state and starting options; a silent, passive or
 * layout run then plans at once, while an interactive run waits for one of the commands.
 * PlanByOptions, RunPlanByMultiPass and PlanNativeAndModify each choose one source of request
 * states (a plan built from the options, a multi-pass plan, or an IPlanNative) and clear the
 * others before asking the installer to plan. The engine's plan callbacks then use the sets that
 * PlanBegin computed, PlanComplete logs a summary, writes the handover file to a temporary name
 * and starts Apply, and ApplyComplete moves that file into place, handles a restart, reports to
 * the patch installer pipe and ends a run that closes by itself.
 */
namespace Dormerio.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Windows.Input;
    using Dormerio.Contracts;
    using Dormerio.Enums;
    using Dormerio.Helper;
    using Dormerio.Models;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Microsoft.Tools.WindowsInstallerXml.UX;

    /// <summary>
    /// Takes the result of detection, plans the chosen action and hands the plan's request states to the engine.
    /// </summary>
    public class InstallationViewModel : PropertyNotifyBase
    {
        private readonly RootViewModel rootViewModel;
        private string headline;
        /// <summary>
        /// Source of package and feature states when no native plan is set; null for an uninstall,
        /// which leaves the engine's proposed states alone.
        /// </summary>
        private IPlanPackageAndFeatures plan;
        private IPlanItsAllNew itsAllNew;
        /// <summary>
        /// Made anew in each PlanBegin; it records proposed against chosen states, and PlanComplete
        /// logs the summary.
        /// </summary>
        private StructuredLogForPlan planLog;
        /// <summary>
        /// Bundle ids planned absent, compared without regard to case; an empty set when there is
        /// no plan.
        /// </summary>
        private HashSet<string> absentBundles;
        /// <summary>
        /// When set, it decides package and feature states in place of the plan, and it alone gets
        /// PlanPackageComplete.
        /// </summary>
        private IPlanNative planNative;
        /// <summary>
        /// These sets are filled from the plan in PlanBegin and stay null without a plan;
        /// PlanPackageBegin and PlanMsiFeature read them only when the plan is set.
        /// </summary>
        private Dictionary<string, RequestState> atPresent;
        private HashSet<string> atAbsentDoPresent, atAbsentDoAbsent;
        private Dictionary<string, HashSet<string>> features;
        private ICommand installCommand, modifyCommand, repairCommand, uninstallCommand, closeCommand, tryAgainCommand, showLogsCommand;

        public InstallationViewModel(RootViewModel rootViewModel)
        {
            // Every planning and apply callback is wired here, so a single instance handles all
            // the planning runs that the commands or a retry start.
            this.rootViewModel = rootViewModel;
            BootstrapperApplication bootstrapper = ServiceProvider.EngineModel.Bootstrapper;
            bootstrapper.PlanBegin += this.PlanBegin;
            bootstrapper.PlanPackageComplete += (s, e) => this.planNative?.PlanPackageComplete(e);
            bootstrapper.PlanRelatedBundle += this.PlanRelatedBundle;
            bootstrapper.PlanPackageBegin += this.PlanPackageBegin;
            bootstrapper.PlanMsiFeature += this.PlanMsiFeature;
            bootstrapper.PlanComplete += this.PlanComplete;
            bootstrapper.ApplyComplete += this.ApplyComplete;
        }

        public string Headline
        {
            get => this.headline;
            set
            {
                this.headline = value;
                this.OnPropertyChanged(nameof(this.Headline));
            }
        }

        /// <summary>Set when a settings file chose the options, so no default features are added.</summary>
        public bool IsSettingsFileUsed { get; set; }

        /// <summary>Set when an earlier installation is in the way and the user should uninstall it first.</summary>
        public bool AskUserToUninstall { get; set; }

        /// <summary>
        /// The commands are created on first use; each one plans its launch action through
        /// PlanByOptions.
        /// </summary>
        public ICommand InstallCommand => this.installCommand ??= new RelayCommand(param => this.PlanByOptions(LaunchAction.Install));

        public ICommand ModifyCommand => this.modifyCommand ??= new RelayCommand(param => this.PlanByOptions(LaunchAction.Modify));

        public ICommand RepairCommand => this.repairCommand ??= new RelayCommand(param => this.PlanByOptions(LaunchAction.Repair));

        public ICommand UninstallCommand => this.uninstallCommand ??= new RelayCommand(param => this.PlanByOptions(LaunchAction.Uninstall));

        /// <summary>Ticked on the result page: the installed program starts when the window closes.</summary>
        public bool StartProgramOnClose { get; set; }

        /// <summary>Set when the engine asked for a restart at the end of the apply.</summary>
        public bool RestartRequested { get; set; }

        /// <summary>The bundle's log file, which the engine names.</summary>
        public string LogFile => ServiceProvider.EngineModel.Engine.StringVariables.Contains("WixBundleLog") ? ServiceProvider.EngineModel.Engine.StringVariables["WixBundleLog"] : null;

        public ICommand ShowLogsCommand => this.showLogsCommand ??= new RelayCommand(param =>
        {
            // Explorer opens only when a zip was actually written; with no log or a failed zip the
            // command does nothing.
            var zip = this.ZipLogs();
            if (zip != null)
            {
                ZipAndExplorer.ShowFileInExplorer(new FileInfo(zip));
            }
        });

        public ICommand CloseCommand => this.closeCommand ??= new RelayCommand(param =>
        {
            if (this.StartProgramOnClose)
            {
                // The program is launched before Close so that it starts while the installer can
                // still reach the install path.
                DormeRioLaunchHelper.Launch(ServiceProvider.PathViewModel.InstallPath);
            }

            ServiceProvider.IInstaller.Close();
        });

        /// <summary>After a failure, starts the flow again from its first page; a layout is planned again.</summary>
        public ICommand TryAgainCommand => this.tryAgainCommand ??= new RelayCommand(param =>
        {
            // Result, cancel flag and install state are reset before InitFlow so the new flow
            // doesn't start from the failed run's values.
            ServiceProvider.EngineModel.Result = 0;
            this.rootViewModel.Canceled = false;
            this.rootViewModel.InstallState = InstallationState.Waiting;
            this.rootViewModel.InitFlow();
            if (ServiceProvider.EngineModel.Command.Action == LaunchAction.Layout) ServiceProvider.IInstaller.PlanLayout();
        });

        /// <summary>
        /// Reports only whether any network interface is up, not whether a remote host can be
        /// reached.
        /// </summary>
        public bool CheckForInternetConnection() => NetworkInterface.GetIsNetworkAvailable();

        /// <summary>Zips the bundle's log and the package logs that the engine wrote beside it; returns the zip, or null.</summary>
        public string ZipLogs()
        {
            var logFile = this.LogFile;
            if (string.IsNullOrEmpty(logFile) || !File.Exists(logFile))
            {
                return null;
            }

            var log = new FileInfo(logFile);
            var zip = ZipAndExplorer.CalculateErrorZipFullName();
            // The pattern catches the bundle log and the package logs named after it: for
            // "Bundle.log" it matches "Bundle.log" and "Bundle_001_Pkg.log". File names in one
            // folder are unique, so the dictionary gets no duplicate keys.
            var logs = log.Directory.GetFiles(Path.GetFileNameWithoutExtension(log.Name) + "*.log").ToDictionary(file => file.Name, file => file);
            // A zip that couldn't be written yields null, like a missing log.
            return ZipAndExplorer.ZipFile(zip, logs) ? zip : null;
        }

        /// <summary>
        /// Runs when detection ends: sets the detection state from what was found and moves the install state on.
        /// </summary>
        public void InitialiseAfterDetection(object sender, DetectCompleteEventArgs e)
        {
            // A resumed run counts as Resume whatever the detection found.
            this.rootViewModel.DetectState = CalcDetectionState(ServiceProvider.DetectionModel, ServiceProvider.EngineModel.Command.Resume);
            // Options are prepared only after a successful detection and only when a
            // FeatureViewModel is registered.
            if (e.Status >= 0 && ServiceProvider.Current.GetService<FeatureViewModel>(ErrorAction.Null) != null)
            {
                this.InitialiseOptions();
            }

            // Where no upgrade page will ask and no settings file chose, the run is a new installation.
            if (e.Status >= 0 && this.rootViewModel.UpgradeViewRadio == UpgradeOption.None && (ClosesByItself || !this.rootViewModel.SettingsSetup && !ServiceProvider.PreviousDormerioViewModel.HasContent))
            {
                this.rootViewModel.UpgradeViewRadio = UpgradeOption.NewInstallation;
            }

            var engineModel = ServiceProvider.EngineModel;
            if (e.Status < 0)
            {
                // A negative status is an error HRESULT; it becomes the result that the installer
                // reports.
                engineModel.Result = e.Status;
            }

            this.rootViewModel.InstallState = e.Status >= 0 ? InstallationState.Waiting : InstallationState.Failed;
            if (e.Status < 0)
            {
                // A failed detection shuts down even with a UI, since there is nothing to plan.
                ServiceProvider.IInstaller.ShutDown();
            }
            else if (ClosesByItself || engineModel.Command.Action == LaunchAction.Layout)
            {
                // A layout run plans the layout; any other self-closing run plans the action given
                // on the command line.
                if (engineModel.Command.Action == LaunchAction.Layout) ServiceProvider.IInstaller.PlanLayout();
                else this.PlanByOptions(engineModel.Command.Action);
            }
        }

        /// <summary>The handover file of a plan that names the program data folder (PDat), else null.</summary>
        private string ItsAllNewFullName => this.itsAllNew?.CalcFullNameOfItsAllNew is string fullName && Path.IsPathRooted(fullName) ? fullName : null;

        /// <summary>A passive or silent run plans the command's action by itself and ends when the apply ends.</summary>
        private static bool ClosesByItself => !ServiceProvider.EngineModel.ShowUi || ServiceProvider.EngineModel.Command.Display == Display.Passive;

        /// <summary>
        /// Reads the settings file that a settings setup wrote (Key=Value and bare-key lines) from the given folder:
        /// it chooses the upgrade option and fixes the features, the localization and the paths it names.
        /// </summary>
        public void ReadSettingsFile(string folder)
        {
            var fullName = Path.Combine(folder ?? string.Empty, "Settings.txt");
            // A settings setup writes this file, so it doesn't read one; a missing file leaves
            // every choice to the user.
            if (this.rootViewModel.SettingsSetup || !File.Exists(fullName))
            {
                return;
            }

            var content = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(fullName).Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                // The line is split at its first '=' only: "Path=C:\a=b" gives key "Path" and
                // value "C:\a=b", a bare "Silent" gives an empty value, and a key repeated later
                // overwrites the earlier one.
                var pair = line.Split(new[] { '=' }, 2);
                content[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
            }

            content.TryGetValue("Upgrade", out string upgrade);
            // A missing or unknown Upgrade value means a new installation.
            this.rootViewModel.UpgradeViewRadio = upgrade == "Upgrade" ? UpgradeOption.Upgrade : upgrade == "DataCopy" ? UpgradeOption.DataCopy : UpgradeOption.NewInstallation;
            if (this.rootViewModel.UpgradeViewRadio != UpgradeOption.NewInstallation && !ServiceProvider.PreviousDormerioViewModel.HasContent)
            {
                // Upgrade and DataCopy need an earlier installation to take settings from, so the
                // file cannot choose them on a machine without one.
                throw new InvalidOperationException(nameof(RootViewModel.UpgradeViewRadio));
            }

            var action = ServiceProvider.EngineModel.Command.Action;
            ServiceProvider.FeatureViewModel.ReadSettings(content);
            ServiceProvider.LocalizationViewModel.ReadSettings(content, action);
            ServiceProvider.PathViewModel.ReadSettings(content, action);
            // Set only after all three readers succeeded, so a throwing reader leaves the default
            // features in play.
            this.IsSettingsFileUsed = true;
        }

        public static DetectionState CalcDetectionState(DetectionModel detection, ResumeType resume)
        {
            // Resume is checked first so that an interrupted run goes on with its earlier
            // decisions.
            if (resume == ResumeType.Reboot || resume == ResumeType.Suspend || resume == ResumeType.Interrupted) return DetectionState.Resume;
            if (detection.BundleFromUpdate != null)
            {
                // A related bundle is checked before the installed state: if the bundle itself is
                // a downgrade the whole run is one; otherwise any downgraded related package gives
                // NewerWithDowngrade.
                if (detection.BundleFromUpdate.Operation == RelatedOperation.Downgrade) return DetectionState.Downgrade;
                return detection.RelatedPackages.Values.Any(p => p.Operation == RelatedOperation.Downgrade) ? DetectionState.NewerWithDowngrade : DetectionState.Newer;
            }

            return detection.IsInstalled ? DetectionState.Present : DetectionState.Absent;
        }

        /// <summary>
        /// The options' starting state after detection: the country preselection, the default country and language of
        /// the machine or the central installation, an earlier installation's options, and the installed options.
        /// </summary>
        private void InitialiseOptions()
        {
            var localization = ServiceProvider.LocalizationViewModel;
            localization.ReadCountryPreselection();
            // The machine's defaults apply only when neither a settings file nor an upgrade choice
            // has fixed the localization.
            if (!this.IsSettingsFileUsed && this.rootViewModel.UpgradeViewRadio == UpgradeOption.None)
            {
                var defaults = localization.GetDefaultCountryLanguage();
                var country = localization.Countries.FirstOrDefault(c => string.Equals(c.Tag, defaults.Item1, StringComparison.OrdinalIgnoreCase));
                var language = localization.Languages.FirstOrDefault(l => string.Equals(l.Tag, defaults.Item2, StringComparison.OrdinalIgnoreCase));
                // A default is taken only when its tag is among the offered countries or
                // languages, compared without regard to case.
                if (country != null) localization.DefaultCountry = country.Tag;
                if (language != null) localization.DefaultLanguage = language.Tag;
            }

            localization.ApplyCountryPreselectionToStringViewModel();
            // The earlier installation is read after the preselection, so its options replace the
            // defaults.
            if (ServiceProvider.PreviousDormerioViewModel.HasContent)
            {
                ServiceProvider.FeatureViewModel.ReadPrevious();
                localization.ReadPrevious();
            }

            FeatureViewModel.GetDetectionSimplification(ServiceProvider.DetectionModel.DataRef.Present, (usage, code) => this.rootViewModel.InstalledOptions.Add(Tuple.Create(usage, code)));
            // The installed options are collected before the option groups are computed, since the
            // groups are built from them.
            this.rootViewModel.CalcInstallationOptionGroupEntries(this.rootViewModel.GetSimplificationOfFlowForNewModifyRepair(), this.rootViewModel.InstalledOptions);
        }

        /// <summary>Plans a plan that the multi-pass model read.</summary>
        public void RunPlanByMultiPass(Plan multiPassPlan)
        {
            this.planNative = null;
            // A multi-pass plan serves as both package plan and handover source, and its own
            // launch action is planned.
            this.plan = multiPassPlan;
            this.itsAllNew = multiPassPlan;
            ServiceProvider.IInstaller.Plan(multiPassPlan.Launch);
        }

        /// <summary>Plans a modification whose request states the given native plan decides.</summary>
        public void PlanNativeAndModify(IPlanNative native)
        {
            // With plan and handover cleared, PlanBegin sets no variables and only the native plan
            // changes states.
            this.plan = null;
            this.itsAllNew = null;
            this.planNative = native;
            ServiceProvider.IInstaller.Plan(LaunchAction.Modify);
        }

        private void PlanByOptions(LaunchAction action)
        {
            this.planNative = null;
            this.plan = null;
            this.itsAllNew = null;
            // An uninstall builds no plan, so the engine's proposed states and variables stand.
            if (action != LaunchAction.Uninstall)
            {
                // The feature view model fills the shared plan model first; the options and the
                // package plan are then both read from it, and the package plan also takes the
                // refined options.
                ServiceProvider.FeatureViewModel.CalculatePlanModel(action);
                var options = this.RefinedPlan(Plan.ReadPlanModel(ServiceProvider.PlanModel));
                this.itsAllNew = options;
                this.plan = PlanPbc.ReadPlanModel(ServiceProvider.PlanModel, options);
            }

            ServiceProvider.IInstaller.Plan(action);
        }

        /// <summary>
        /// Drops the features that the detected packages don't have, and keeps the regions without countries or
        /// features out of absent handling, cache removal and installation.
        /// </summary>
        private Plan RefinedPlan(Plan options)
        {
            // The same object is changed in place and returned; features are dropped first so that
            // the two exclusions see only detected features.
            options.RemoveFeatureWithNoDetectionFromCollections(ServiceProvider.DetectionModel);
            options.ExcludeCollectionsForWhichNoCountriesAndFeaturesAreSet();
            options.ExcludeCollectionsForWhichNoFeaturesAreSet();
            return options;
        }

        /// <summary>The plan's request states are computed once a planning run, not for each package and feature.</summary>
        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            // The native plan is told first, even though it computes nothing here.
            this.planNative?.PlanBegin(e);
            this.atPresent = this.plan?.CalculatePackageidAtPresent();
            this.atAbsentDoPresent = this.plan?.CalculatePackageidAtAbsentDoPresent();
            this.atAbsentDoAbsent = this.plan?.CalculatePackageidAtAbsentDoAbsent();
            this.features = this.plan?.CalculateFeatures();
            this.absentBundles = new HashSet<string>(this.plan?.RequestAbsenceForBundle() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            this.planLog = new StructuredLogForPlan();
            var engineModel = ServiceProvider.EngineModel;
            // Variables go to the engine before any package is planned; a key that is both a
            // property and an install folder ends with the install folder value, because that one
            // is set later.
            foreach (var variable in (this.plan?.Properties ?? new Dictionary<string, string>()).Concat(this.plan?.CalculateInstallFolder() ?? new Dictionary<string, string>()))
            {
                engineModel.SetEngineVariable(variable.Key, variable.Value);
            }
        }

        /// <summary>The earlier bundles that the plan removes are planned absent.</summary>
        private void PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            // The plan's absent set is checked after the native plan, so it overrides whatever the
            // native plan set for that bundle.
            this.planNative?.HasPlanRelatedBundle(e);
            if (this.absentBundles != null && this.absentBundles.Contains(e.BundleId))
            {
                e.State = RequestState.Absent;
            }
        }

        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // The engine's proposal is kept for the log before any change.
            var proposed = e.State;
            if (this.planNative != null)
            {
                this.planNative.HasPlanPackageBegin(e);
            }
            else if (this.plan != null)
            {
                // Order matters: an explicit state wins, so a package in both atPresent and
                // atAbsentDoAbsent takes its atPresent state; a package in no set is cached when
                // the plan asks for it and otherwise keeps the engine's proposal.
                if (this.atPresent.TryGetValue(e.PackageId, out RequestState state)) e.State = state;
                else if (this.atAbsentDoPresent.Contains(e.PackageId)) e.State = RequestState.Present;
                else if (this.atAbsentDoAbsent.Contains(e.PackageId)) e.State = RequestState.Absent;
                else if (this.plan.UnusedPackageToCache) e.State = RequestState.Cache;
            }

            // Logged on every branch, so the summary also shows states that nothing changed.
            this.planLog?.PackageBegin(e.PackageId, proposed, e.State);
        }

        private void PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            if (this.planNative != null)
            {
                this.planNative.HasPlanMsiFeature(e);
            }
            else if (this.plan != null && this.features.TryGetValue(e.PackageId, out HashSet<string> packageFeatures))
            {
                var detected = e.State;
                // With features {"Main"} for a package, "Main" becomes Local and "Extra" becomes
                // Absent when UnusedFeatureToAbsent is set, otherwise keeps its detected state.
                e.State = packageFeatures.Contains(e.FeatureId) ? FeatureState.Local : this.plan.UnusedFeatureToAbsent ? FeatureState.Absent : e.State;
                this.planLog?.PackageMsiFeature(e.PackageId, e.FeatureId, detected, e.State);
            }
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // The native plan is told the outcome before a failure returns.
            this.planNative?.PlanComplete(e);
            if (e.Status < 0)
            {
                ServiceProvider.EngineModel.Result = e.Status;
                this.rootViewModel.InstallState = InstallationState.Failed;
                // An interactive run stays open on the failed page; only a self-closing run shuts
                // down.
                if (ClosesByItself)
                {
                    ServiceProvider.IInstaller.ShutDown();
                }

                return;
            }

            var logging = ServiceProvider.ILoggingService;
            foreach (var summary in this.planLog?.MeasurePackageSummary() ?? new SortedDictionary<string, string>())
            {
                logging.Log(LogLevel.Standard, $"Plan packages {summary.Key}: {summary.Value}", "#L#");
            }

            foreach (var summary in this.planLog?.MeasureFeatureSummary() ?? new SortedDictionary<string, SortedDictionary<string, string>>())
            {
                logging.Log(LogLevel.Standard, $"Plan features {summary.Key}: {string.Join("; ", summary.Value.Select(p => p.Key + ": " + p.Value))}", "#L#");
            }

            if (this.ItsAllNewFullName != null)
            {
                // The handover is written under a temporary name; ApplyComplete moves it to its
                // final place only after a successful apply.
                using (var writer = new StreamWriter(this.itsAllNew.CalcFullNameOfTemporary))
                {
                    this.itsAllNew.WriteItsAllNew(writer, logging);
                }
            }

            this.rootViewModel.InstallState = InstallationState.Applying;
            // Apply runs against the dialog's window handle, or without a parent window when no
            // dialog service is registered.
            ServiceProvider.EngineModel.Engine.Apply(ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Null)?.GetWindowHandle() ?? IntPtr.Zero);
        }

        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            var engineModel = ServiceProvider.EngineModel;
            // Result is recorded for every outcome, since the installer reports it on shutdown.
            engineModel.Result = e.Status;
            var itsAllNewFullName = this.ItsAllNewFullName;
            if (e.Status >= 0 && itsAllNewFullName != null)
            {
                // The target folder may not exist yet; an existing handover file is overwritten,
                // then the temporary file is removed.
                Directory.CreateDirectory(Path.GetDirectoryName(itsAllNewFullName));
                File.Copy(this.itsAllNew.CalcFullNameOfTemporary, itsAllNewFullName, true);
                File.Delete(this.itsAllNew.CalcFullNameOfTemporary);
            }

            this.RestartRequested = e.Restart == ApplyRestart.RestartRequired;
            // A restart needs the engine to require it, the command line to allow it, and either a
            // self-closing run or a Yes from the user.
            if (this.RestartRequested && engineModel.Command.Restart != Restart.Never && (ClosesByItself || this.AskRestart()))
            {
                e.Result = Result.Restart;
            }

            var progress = ServiceProvider.Current.GetService<ProgressViewModel>(ErrorAction.Null);
            if (progress?.WriteToPipe == true)
            {
                // The code treats status 0x80070642 as a cancel and every other failure as a
                // failed installation; for example that status gives "ERROR:" with the canceled
                // title and "(0x80070642)" after it.
                var failure = e.Status == unchecked((int)0x80070642) ? Properties.Resources.Title_InstallationCanceled : Properties.Resources.Title_InstallationFailed;
                // This is the pipe's last line; closePipe ends the patch installer's connection.
                progress.PipePatchInstaller.WriteLine(e.Status >= 0 ? "100" : $"ERROR:{failure} (0x{e.Status:X8})", closePipe: true);
            }

            if (this.rootViewModel.Canceled)
            {
                // A canceled run closes the open non-modal dialog, which must happen on the UI
                // thread.
                ServiceProvider.Current.GetService<IDispatcherService>(ErrorAction.Null)?.DispatchToUI(() => ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Null)?.CloseCurrentNonModal());
            }

            this.rootViewModel.InstallState = e.Status >= 0 ? InstallationState.Applied : InstallationState.Failed;
            // A self-closing run ends here; an interactive run waits for CloseCommand.
            if (ClosesByItself)
            {
                ServiceProvider.IInstaller.ShutDown();
            }
        }

        /// <summary>Asks on the window's thread whether to restart now.</summary>
        private bool AskRestart()
        {
            var dialogService = ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Null);
            var dispatcherService = ServiceProvider.Current.GetService<IDispatcherService>(ErrorAction.Null);
            // Without either service the answer is no, so no restart is made; the dialog is shown
            // through the dispatcher because it must run on the UI thread.
            return dialogService != null && dispatcherService != null
                && dispatcherService.DispatchToUI(() => dialogService.ShowYesNoDialog(Properties.Resources.Txt_RebootNow, this.Headline)) == System.Windows.MessageBoxResult.Yes;
        }
    }
}
