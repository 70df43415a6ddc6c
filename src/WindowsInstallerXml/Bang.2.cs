using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Dormerio.Contracts;
using Dormerio.Helper;
using Dormerio.Helper.PrettyException;
using Dormerio.Models;
using Dormerio.Services;
using Dormerio.ViewModels;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Newtonsoft.Json;

using GlobalIncludes__ObvoNia_UtilityLanguage;
using System.Xml.Linq;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Dormerio.WindowsInstallerXml
{
  public class Bang : BootstrapperApplication, IInstaller
  {
    public Bang()
    {
      this.LoggingService = new LoggingService(this);
      // This sets TLS 1.2 process-wide before any web request the installer makes.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    }

    #region Properties

    private DormerioServices DormerioServices => ServiceProvider.Current.GetService<DormerioServices>();

    private LayoutConfigurationServices LayoutConfigurationServices => ServiceProvider.Current.GetService<LayoutConfigurationServices>();

    private IDetectionService DetectionService => ServiceProvider.Current.GetService<IDetectionService>();

    private Window View { get; set; }

    public XElement BootstrapperApplicationData { get; private set; }

    private DialogService DialogService => ServiceProvider.Current.GetService<IDialogService>() as DialogService;

    private DispatcherService DispatcherService => ServiceProvider.Current.GetService<IDispatcherService>() as DispatcherService;

    private ILoggingService LoggingService { get; set; }

    private Dispatcher Dispatcher { get; set; }

    private ResourceHelper ResourceHelper => ServiceProvider.Current.GetService<ResourceHelper>();

    private bool IsShowingView { get; set; }

    #endregion Properties

    #region IInstaller

    public void LaunchUrl(string uri)
    {
      var currentCursor = this.View.Cursor;
      this.View.Cursor = Cursors.Wait;
      try
      {
        using (var launchUrl = new System.Diagnostics.Process())
        {
          // must combine the Process StartInfo properties
          launchUrl.StartInfo.FileName = uri;
          // UseShellExecute with the "open" verb lets the shell's default handler open a URL or
          // document.
          launchUrl.StartInfo.UseShellExecute = true;
          launchUrl.StartInfo.Verb = "open";
          launchUrl.Start();
        }
      }
      catch (Exception ex)
      {
        this.LoggingService?.Log(LogLevel.Error, ex.Message);
      }
      finally
      {
        // The previous cursor comes back even when the launch fails.
        this.View.Cursor = currentCursor;
      }
    }

    public void LaunchConnectedUrl(string connectedUri, string fallbackUri)
    {
      // Falls back to the second URI when no internet connection is found.
      if (ServiceProvider.InstallationViewModel.CheckForInternetConnection())
        this.LaunchUrl(connectedUri);
      else
        this.LaunchUrl(fallbackUri);
    }

    public void Plan(LaunchAction action)
    {
      var engineModel = ServiceProvider.Current.GetService<EngineModel>();
      engineModel.PlannedAction = action;
      engineModel.Engine.Plan(engineModel.PlannedAction);
    }

    public void PlanLayout()
    {
      var engineModel = ServiceProvider.Current.GetService<EngineModel>();

      // Without a layout directory on the command line, the user picks one; cancelling ends the
      // setup without planning.
      if (string.IsNullOrEmpty(engineModel.Command.LayoutDirectory))
      {
        // This default is overwritten only when the dialog is confirmed.
        engineModel.LayoutDirectory = Directory.GetCurrentDirectory();
        var folderBrowserDialog = new VistaFolderBrowserDialog();
        folderBrowserDialog.Multiselect = false;
        folderBrowserDialog.AllowNonStoragePlaces = false;
        folderBrowserDialog.SelectedPath = Directory.GetCurrentDirectory();
        var dialogResult = DialogService.ShowDialog(folderBrowserDialog);
        if (dialogResult)
        {
          engineModel.LayoutDirectory = folderBrowserDialog.SelectedPath;
          this.Plan(engineModel.Command.Action);
        }
        else
        {
          this.Close();
          this.ShutDown();
        }
      }
      else
      {
        engineModel.LayoutDirectory = engineModel.Command.LayoutDirectory;
        this.Plan(engineModel.Command.Action);
      }
    }

    public void Close()
    {
      this.View?.Close();
    }

    public void ShutDown()
    {
      ServiceProvider.Current.Close();

      // If the dispatcher is already shutting down, nothing is left to stop.
      if (Dispatcher?.HasShutdownStarted == true)
        return;

      // force a garbage collection before shutting down
      GC.Collect();
      GC.WaitForPendingFinalizers();

      var dispatcher = Dispatcher;
      // On the dispatcher's own thread, or when none is set, shutdown is direct; from any other
      // thread it is marshalled.
      if (dispatcher?.CheckAccess() != false)
        dispatcher?.InvokeShutdown();
      else
        Dispatcher.BeginInvoke(new Action(() => { Dispatcher.InvokeShutdown(); }));
    }
    #endregion IInstaller

    protected override void Run()
    {
      this.LoggingService?.Log(LogLevel.Verbose, "Running the WiX BA.");

      // Prepare the engine model
      var engineModel = new EngineModel(this);
      engineModel.SetEngineVariable("WorkingFolder", engineModel.WorkingDirectory);

      // Model and info for the configuration file at the payloadPath
      var isLightSetup = false;
      var buildConfig = Path.Combine(engineModel.WorkingDirectory, "buildConfiguration.txt");
      if (File.Exists(buildConfig))
      {
        // DormerioServices here is resolved from the service provider, before the new instance
        // below is registered.
        DormerioServices.FullNameOfSource = buildConfig;
        // A light setup is any build configuration whose text has a line containing "LightSetup".
        isLightSetup = File.ReadLines(buildConfig).FirstOrDefault((x) => x.Contains("LightSetup")) != null;
      }

      // Prepare the service provider
      var dormerioServices = new DormerioServices();
      this.SetupEssentialsInServiceProvider(engineModel, dormerioServices, this.LoggingService);

      var lcid = dormerioServices.Configuration.ForceUiCulture;
      // Without a forced culture (0), the UI language comes from the engine's UserUILanguageID
      // variable; int.Parse throws if it is not numeric.
      var lcidUsed = lcid == 0 ? int.Parse(this.Engine.FormatString("[UserUILanguageID]")) : lcid;

      // Only the neutral two-letter language is kept, so a region-specific LCID maps to its base
      // language for all resources and formatting.
      var culture = new CultureInfo(CultureInfo.GetCultureInfo(lcidUsed).TwoLetterISOLanguageName);
      Thread.CurrentThread.CurrentCulture = culture;
      Thread.CurrentThread.CurrentUICulture = culture;
      CultureInfo.DefaultThreadCurrentCulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
      Dormerio.Properties.Resources.Culture = culture;

      var xmlLanguage = System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
      // OverrideMetadata may be called only once per type in a process, so this block must run a
      // single time before any element is created.
      System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(xmlLanguage));
      // TextElement is overridden separately because the FrameworkElement override does not reach
      // content elements such as Run or Paragraph.
      System.Windows.FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.Documents.TextElement), new System.Windows.FrameworkPropertyMetadata(xmlLanguage));

      ServiceProvider.Current.RegisterInstance<ResourceHelper>(new ResourceHelper());
      ServiceProvider.Current.RegisterInstance<IInstaller>(this);
      ServiceProvider.Current.RegisterInstance<IDetectionService>(new DetectionService(this, this));
      ServiceProvider.Current.RegisterInstance<IDialogService>(new DialogService());
      ServiceProvider.Current.RegisterInstance<IDispatcherService>(new DispatcherService());
      ServiceProvider.Current.RegisterInstance<DetectionModel>(new DetectionModel());
      ServiceProvider.Current.RegisterInstance<PlanModel>(new PlanModel());
      ServiceProvider.Current.RegisterInstance<LayoutConfigurationServices>(new LayoutConfigurationServices());
      ServiceProvider.Current.RegisterInstance<MultiPassModel>(new MultiPassModel());
      ServiceProvider.Current.RegisterInstance<SysTestModel>(new SysTestModel());
      ServiceProvider.Current.RegisterInstance<PreviousDormerioViewModel>(new PreviousDormerioViewModel());
      ServiceProvider.Current.RegisterInstance<LocalizationViewModel>(new LocalizationViewModel());
      // Engage(0) runs after the first set of services is registered; Engage(1) later follows the
      // view models, so registrations must stay on the right side of each call.
      ServiceProvider.Current.Engage(0);

      // This captures the dispatcher of the thread that runs Run; ShutDown later stops this same
      // dispatcher to leave the UI loop.
      this.Dispatcher = Dispatcher.CurrentDispatcher;
      this.LoggingService?.LogContent(engineModel.Command);

      // Read the layout configuration from the folder of the source process
      var sourceProcessPath = this.Engine.StringVariables["WixBundleSourceProcessFolder"];

      this.LayoutConfigurationServices.ReadConfiguration(sourceProcessPath, engineModel.WorkingDirectory);

      // Model and info for the BootstrapperApplicationData.xml
      var payloadPath = Path.Combine(engineModel.WorkingDirectory, "BootstrapperApplicationData.xml");
      if (File.Exists(payloadPath))
      {
        using (StreamReader sr = new StreamReader(payloadPath))
        {
          System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
          string text = sr.ReadToEnd();
          System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Parse(text);
          this.BootstrapperApplicationData = doc.Element(ns + "BootstrapperApplicationData");
        }

        DetectionModel.BootstrapperApplicationData = this.BootstrapperApplicationData;

        var burBundleVersion = this.Engine.StringVariables["WixBundleVersion"];
        var items = new List<string> { $"WixBundleVersion={burBundleVersion}" };
        // Only the attributes of the first child element are logged, next to the bundle version.
        if (this.BootstrapperApplicationData?.FirstNode is System.Xml.Linq.XElement xElement)
          items.AddRange(xElement.Attributes().Select((i) => i.Name + "=" + i.Value));

        this.LoggingService?.Log(LogLevel.Standard, string.Join(";", items));
      }

      var networkInfo = string.Empty;

      // read the build configuration if present
      var buildConfiguration = this.DormerioServices.Configuration;
      if (buildConfiguration.Valid)
      {
        engineModel.SetEngineVariable("BuildTag", buildConfiguration.Tag);
        engineModel.SetEngineVariable("BuildName", buildConfiguration.Name);
        engineModel.SetEngineVariable("BuildVersion", buildConfiguration.Version);
        engineModel.SetEngineVariable("BuildReg", buildConfiguration.Reg);
        engineModel.SetEngineVariable("BuildConfigurationPath", buildConfig);
      }

      try
      {
        // Files for texts + icons
        var licensePath = GetPath(engineModel.WorkingDirectory, lcidUsed, "license");
        var hlpFilePath = GetPath(engineModel.WorkingDirectory, lcidUsed, "help");
        var bgImagePath = Directory.GetFiles(engineModel.WorkingDirectory, "Setup*.png*", SearchOption.TopDirectoryOnly).ToArray();
        this.SetupViewModel(engineModel.ShowUi, licensePath, hlpFilePath, bgImagePath, isLightSetup);
        ServiceProvider.Current.Engage(1);

        var installationVm = ServiceProvider.Current.GetService<InstallationViewModel>();
        // networkInfo is always empty at this point, so the headline follows only the validity of
        // the build configuration.
        if (buildConfiguration.Valid && networkInfo == string.Empty)
          installationVm.Headline = buildConfiguration.Name;

        var rootVm = ServiceProvider.Current.GetService<RootViewModel>();
        this.View = new RootView(rootVm, this.DialogService);
        this.View.Language = xmlLanguage;
        this.ResourceHelper.Resources = this.View.Resources;

        this.View.Closing += this.HandleViewClosing;
        this.View.Closed += this.HandleViewClosed;
        this.DialogService.RegisterMainWindow(this.View);
        this.DispatcherService.RegisterDispatcher(this.View?.Dispatcher ?? this.Dispatcher);

        this.LoggingService.Log(LogLevel.Verbose, "Starting detection.");

        // The callback runs once detection completes; the window itself is shown later through
        // HandleInstallStateChanged.
        this.DetectionService.RunDetection(this.DialogService.GetWindowHandle(), installationVm.InitialiseAfterDetection);

        // Run the UI main loop
        System.Windows.Threading.Dispatcher.Run();
      }
      catch (Exception ex)
      {
        var progress = ServiceProvider.Current.GetService<ProgressViewModel>();
        // ErrorAction.Null returns null rather than throwing when the logger cannot be resolved,
        // so every use below is null-checked.
        var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);       // sometimes this will fail
        var logPath = engineModel.Engine.StringVariables["WixBundleLog"];
        var bundleName = engineModel.Engine.StringVariables["WixBundleName"];
        var bundleVersion = engineModel.Engine.StringVariables["WixBundleVersion"];

        // This exception is matched by its message text, so the text must stay identical to the
        // one thrown.
        if (ex.Message == "UpgradeViewRadio")
        {
          loggingService?.Log(LogLevel.Error, Dormerio.Properties.Resources.Error_SettingsUpgrade);
          if (engineModel.ShowUi)
            MessageBox.Show(Dormerio.Properties.Resources.Error_SettingsUpgrade, bundleName + " " + bundleVersion,
                            MessageBoxButton.OK, MessageBoxImage.Error);
          if (progress.WriteToPipe)
            progress.PipePatchInstaller.WriteLine("ERROR:" + Dormerio.Properties.Resources.Error_SettingsUpgrade);
        }
        else if (loggingService != null)
        {
          loggingService.Log(LogLevel.Error, ex.ToPrettyString(ExceptionOrder.Ascending, indentSize: 4));
          if (Debugger.IsAttached)
            Debugger.Break();
          else if (engineModel?.Command.Display == Display.Full)
            MessageBox.Show("A serious error occurred.\n" +
                            $"For further information see {logPath}.",
                bundleName + " " + bundleVersion);
          if (progress.WriteToPipe)
            progress.PipePatchInstaller.WriteLine("ERROR:" + "A serious error occurred.\n" + $"For further information see {logPath}");
        }
      }

      // engineModel.Result is reported to the engine even after a caught exception.
      this.Engine.Quit(engineModel.Result);
    }

    /// <summary>
    /// Maps the LCID to a three-letter file prefix and returns the first existing file, ending with
    /// the "Eng" variant. If none exists, the last candidate path is returned anyway, and an empty
    /// string is returned for an unknown key.
    /// </summary>
    private string GetPath(string workingFolder, int lcid, string key)
    {
      var g2 = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_2Letter.ToList();
      string g3;
      var path = "";

      const string USA_INDEX = "eng";   // Eng is the basis for defaults

      var ginfo = CultureInfo.GetCultureInfo(lcid);
      if (ginfo == null)
        g3 = USA_INDEX;
      else if (ginfo.Name == "en-US")
        g3 = "USA";
      else if (g2.Contains(ginfo.TwoLetterISOLanguageName))
      {
        // Format_2Letter and Format_3Letter are parallel lists, so matching indexes must name the
        // same language.
        int index = g2.IndexOf(ginfo.TwoLetterISOLanguageName);
        g3 = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter[index];
      }
      else
        g3 = GlobalIncludes__ObvoNia_UtilityLanguage.Languages.Format_3Letter[0];

      if (key.Equals("license", StringComparison.OrdinalIgnoreCase))
      {
        path = Path.Combine(workingFolder, g3 + "License.rtf");
        // A localized RTF comes first, then a localized TXT, then the English RTF and TXT.
        if (!File.Exists(path))
          path = Path.Combine(workingFolder, g3 + "License.txt");

        if (!File.Exists(path))
          path = Path.Combine(workingFolder, "EngLicense.rtf");
        if (!File.Exists(path))
          path = Path.Combine(workingFolder, "EngLicense.txt");

        if (!File.Exists(path))
        {
          var log = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
          log?.Log(LogLevel.Standard,
                   $"Can't find license text for ({ginfo}) in directory ({workingFolder}).");
        }
      }
      else if (key.Equals("help", StringComparison.OrdinalIgnoreCase))
      {
        path = Path.Combine(workingFolder, g3 + "Install.pdf");
        if (!File.Exists(path))
          path = Path.Combine(workingFolder, "EngInstall.pdf");

        if (!File.Exists(path))
        {
          var log = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
          log?.Log(LogLevel.Standard,
                   $"Can't find Help file for ({ginfo}) in directory ({workingFolder}).");
        }
      }

      return path;
    }

    private void SetupEssentialsInServiceProvider(EngineModel engineModel, DormerioServices dormerioServices, ILoggingService loggingService)
    {
      ServiceProvider.Current.RegisterInstance<DormerioServices>(dormerioServices);
      ServiceProvider.Current.RegisterInstance<EngineModel>(engineModel);
      ServiceProvider.Current.RegisterInstance<ILoggingService>(loggingService);

      LocalMachine config = null;
      var buildConfiguration = dormerioServices.Configuration;
      // The local configuration file name is built from the build tag and version, for example Tag
      // "X" and Version "1.2" give "X.1.2.LocalConfiguration" in the user profile.
      var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                  string.Join(".", buildConfiguration.Tag, buildConfiguration.Version, "LocalConfiguration"));

      var fileInfo = Dormerio.Dialogs.FileSelectBox.Run(fileName);
      if (fileInfo != null && fileInfo.Exists)
      {
        try
        {
          loggingService?.Log(LogLevel.Standard, "Loading " + fileInfo.FullName);
          var content = File.ReadAllText(fileInfo.FullName);
          // A missing or unreadable file leaves config null, and a default LocalMachine is
          // registered in its place.
          config = JsonConvert.DeserializeObject<LocalMachine>(content);
        }
        catch (Exception ex)
        {
          loggingService?.Log(LogLevel.Standard, "Failed reading of LocalMachine " + ex.ToPrettyString(ExceptionOrder.Ascending, indentSize: 4));
        }
      }

      ServiceProvider.Current.RegisterInstance<LocalMachine>(config ?? new LocalMachine());
    }

    private void SetupViewModel(bool showUI, string licensePath, string hlpFilePath, string[] bgImagePath, bool isLightSetup)
    {
      // Without UI the root view model gets no state-change callback and no file paths, so
      // CreateMainWindow is never triggered from it.
      RootViewModel rootVm = showUI
                      ? new RootViewModel(this.HandleInstallStateChanged, licensePath, hlpFilePath, bgImagePath, isLightSetup)
                      : new RootViewModel(null, string.Empty, string.Empty, null, isLightSetup);
      ServiceProvider.Current.RegisterInstance<RootViewModel>(rootVm);
      ServiceProvider.Current.RegisterInstance<InstallationViewModel>(new InstallationViewModel(rootVm));
      ServiceProvider.Current.RegisterInstance<ProgressViewModel>(new ProgressViewModel(rootVm));
      ServiceProvider.Current.RegisterInstance<ModifyViewModel>(new ModifyViewModel());
      ServiceProvider.Current.RegisterInstance<FeatureViewModel>(new FeatureViewModel());
      ServiceProvider.Current.RegisterInstance<PathViewModel>(new PathViewModel());
      ServiceProvider.Current.RegisterInstance<MiscViewModel>(new MiscViewModel());
      ServiceProvider.Current.RegisterInstance<VersionViewModel>(new VersionViewModel());
      ServiceProvider.Current.RegisterInstance<CommandViewModel>(new CommandViewModel());
    }

    public void HandleInstallStateChanged()
    {
      this.CreateMainWindow();
    }

    private void CreateMainWindow()
    {
      var engineModel = ServiceProvider.Current.GetService<EngineModel>();
      var rootVm = ServiceProvider.Current.GetService<RootViewModel>();

      if (rootVm.InstallState == Enums.InstallationState.Waiting && rootVm.DetectState == Enums.DetectionState.Resume)
      {
        if (engineModel.Command.Display == Display.Full)
        {
          var installationVm = ServiceProvider.InstallationViewModel;
          MessageBox.Show(Dormerio.Properties.Resources.Txt_Resume, installationVm.Headline,
                          MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }

      // The empty branch covers states in which nothing is shown yet; && binds tighter than ||, so
      // each of the three lines forms its own condition.
      if (rootVm.InstallState != Enums.InstallationState.Waiting &&
          engineModel.Command.Display == Display.Full && engineModel.Command.Action != LaunchAction.Layout ||
          rootVm.InstallState != Enums.InstallationState.Applying &&
          engineModel.Command.Display == Display.Full && engineModel.Command.Action == LaunchAction.Layout ||
          rootVm.InstallState != Enums.InstallationState.Applying && engineModel.Command.Display == Display.Passive)
      {
      }
      else if (rootVm.InstallState == Enums.InstallationState.Waiting && rootVm.DetectState == Enums.DetectionState.NewerWithDowngrade)
      {
        var versionVm = ServiceProvider.Current.GetService<VersionViewModel>();
        var results = versionVm.BuildVersionComparison(true, true);
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine("Your current installation cannot be updated with the current installer because the following Msi packages on your computer have a later creation time than those included in the installer:\n");
        foreach (var item in results)
          if (item.IsDowngrade())
            stringBuilder.AppendLine(item.DisplayName + " Computer:" + item.Related + " Installer:" + item.Bundle);
        stringBuilder.AppendLine("\nIf you are using installers from different servers, this may be because they were created at a different time. " +
                                 "Once created, packages will only be updated in subsequent builds if the content changes.");
        // When installed MSI packages are newer than those in the bundle, the user is told and
        // setup ends, because it cannot downgrade.
        MessageBox.Show(stringBuilder.ToString());
        this.Close();
        this.ShutDown();
      }
      else if (this.View != null && !this.IsShowingView)
      {
        // The flag is set before Show so that reentrant state changes do not show the window twice
        // or start the flow twice.
        this.IsShowingView = true;

        this.View.Show();
        this.Engine.CloseSplashScreen();

        // Now that the view is displayed, start the asynchronous
        // initialization steps.
        rootVm.InitFlow();
      }
    }

    private void HandleViewClosed(object sender, EventArgs e)
    {
      this.IsShowingView = false;

      // Unregister the closed window from our events
      if (this.View != null)
      {
        this.View.Closing -= this.HandleViewClosing;
        this.View.Closed -= this.HandleViewClosed;
      }

      // Remove the view from the dialog  and dispatcher service to avoid memory leaks
      this.DispatcherService.RegisterDispatcher(null);
      this.DialogService.RegisterMainWindow(null);

      // The dispatcher is shut down here only if shutdown has already begun.
      if (this.View?.Dispatcher?.HasShutdownStarted == true)
        this.View?.Dispatcher?.InvokeShutdown();

      // Releasing the view makes Close and LaunchUrl no-ops afterwards, apart from the null
      // dereference in LaunchUrl.
      this.View = null;

      this.ShutDown();
    }

    private void HandleViewClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var rootVm = ServiceProvider.Current.GetService<RootViewModel>();
      if (rootVm == null)
      {
        // no op.
      }
      else if (rootVm.InstallState == Enums.InstallationState.Applying || rootVm.InstallState == Enums.InstallationState.Detecting ||
              rootVm.InstallState == Enums.InstallationState.Initializing)
      {
        // The window stays open while work is in progress; closing turns into a cancel request
        // instead.
        e.Cancel = true;
        if (rootVm.CancelCommand?.CanExecute(null) == true)
          rootVm.CancelCommand.Execute(null);
      }
    }
  }
}
