using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Dormerio.Enums;
using Dormerio.Helper;
using Dormerio.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using System.Xml.Linq;
using System.Linq;
using System;

namespace Dormerio.Contracts
{
  /// <summary>
  /// An action to take when a service cannot be given from Service Provider.
  /// </summary>
  public enum ErrorAction
  {
    /// <summary>
    /// Throws an exception.
    /// </summary>
    Exception,

    /// <summary>
    /// Returns null.
    /// </summary>
    Null,
  }

  /// <summary>
  /// This is what the view models use to drive the bootstrapper: planning, opening links and ending
  /// the session.
  /// </summary>
  public interface IInstaller
  {
    XElement BootstrapperApplicationData { get; }

    /// <summary>
    /// The action is stored as the planned action before the engine plans it.
    /// </summary>
    void Plan(LaunchAction action);

    /// <summary>
    /// This uses the command-line layout directory, or asks for one; declining closes the setup.
    /// </summary>
    void PlanLayout();

    void LaunchUrl(string uri);

    void LaunchConnectedUrl(string connectedUri, string fallbackUri);

    /// <summary>
    /// Close only closes the window; ShutDown stops the UI loop.
    /// </summary>
    void Close();

    void ShutDown();
  }

  public interface ILoggingService
  {
    void LogContent(object obj, string name = "");

    void Log(LogLevel level, string message, string marker = "#L#");

    void Log(LogLevel level, MethodBase caller, string message, string marker = "#L#");
  }

  public interface IDetectionService
  {
    /// <summary>
    /// continueWith receives the engine's detect-complete arguments once detection finishes.
    /// </summary>
    void RunDetection(System.IntPtr wnd, System.Action<object, DetectCompleteEventArgs> continueWith);
  }

  public interface IDialogService
  {
    System.IntPtr GetWindowHandle();

    bool? ShowDialog(Window window);

    /// <summary>
    /// This returns true only when the user confirms a folder.
    /// </summary>
    bool ShowDialog(VistaFolderBrowserDialog folderBrowserDialog);

    /// <summary>
    /// The defaults give a plain OK box with no caption and no icon.
    /// </summary>
    MessageBoxResult ShowMessageBox(string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None);

    MessageBoxResult ShowYesNoDialog(string message, string caption);

    MessageBoxResult ShowCheckYesNoDialog(string message, string caption, string check, bool update);

    void ShowNonModal(Window w);

    void CloseCurrentNonModal();
  }

  public interface IDispatcherService
  {
    /// <summary>
    /// The action runs on the UI thread; the overload below returns its result.
    /// </summary>
    void DispatchToUI(System.Action action);

    TResult DispatchToUI<TResult>(System.Func<TResult> action);

    System.Windows.Threading.DispatcherOperation DispatchToUIAsync(System.Delegate method, params object[] args);

    /// <summary>
    /// The handler runs on the UI thread with the original sender and arguments.
    /// </summary>
    void SubscribeOnUiThread<TU>(object sender, TU args, System.Action<object, TU> action) where TU : System.EventArgs;
  }

  public interface IInstallationFlow
  {
    List<BreadCrumbModel> CurrentBreadCrumbs { get; }

    FlowDescription CurrentDescription { get; }

    /// <summary>
    /// Returns the first step of the installation flow.
    /// </summary>
    FlowStep Initalize();

    /// <summary>
    /// A null description is accepted; what it yields depends on the implementation.
    /// </summary>
    FlowStep NavigateToDescription(FlowStep currentStep, FlowDescription? description);

    FlowStep GetStepFromIndex(int flowIndex);

    bool CanNavigateToBreadCrump(FlowStep currentStep, BreadCrumbModel breadCrumb);

    bool IsCurrentBreadCrumb(FlowStep currentStep, BreadCrumbModel breadCrumb);

    FlowStep NavigateToInstallState(FlowStep currentStep, InstallationState state);
  }

  public interface IPlanItsAllNew
  {
    string CalcFullNameOfItsAllNew { get; }

    string CalcFullNameOfTemporary { get; }

    IReadOnlyDictionary<string, string> Setup { get; }

    IReadOnlyDictionary<string, string> PreviousDormerio { get; }

    void WriteItsAllNew(TextWriter sw, ILoggingService logging);
  }

  public interface IRegAndVersion
  {
    string Reg { get; }

    string Version { get; }
  }

  /// <summary>
  /// Gives information about packages and features
  /// </summary>
  public interface IPlanPackageAndFeatures
  {
    bool UnusedPackageToCache { get; }

    bool UnusedFeatureToAbsent { get; }

    LaunchAction Launch { get; }

    Dictionary<string, string> Properties { get; }

    bool CalcIsUninstallAll { get; }

    string VitalCtr { get; }

    Dictionary<string, OverwriteMode> CalculateOverwrite();

    /// <summary>
    /// opt is a single character that selects which packages are collected.
    /// </summary>
    List<string> CollectPackages(char opt);

    Dictionary<string, string> CalculateInstallFolder();

    HashSet<string> CalculatePackageidAtAbsentDoPresent();

    HashSet<string> CalculatePackageidAtAbsentDoAbsent();

    Dictionary<string, RequestState> CalculatePackageidAtPresent();

    Dictionary<string, HashSet<string>> CalculateFeatures();

    bool AddCountryInRegion(string packageId);

    bool IsApplyFeature(ApplyType test, string packageId);

    List<string> RequestAbsenceForBundle();
  }
}
