/*
 * Runs a custom Burn bootstrapper UI on WPF. Run reads the build configuration and local machine
 * settings and sets the UI language. It registers the services and view models, builds the root
 * window, starts detection and then blocks in the WPF dispatcher loop until ShutDown ends it,
 * after which the engine quits with EngineModel.Result. Install-state changes call back into
 * CreateMainWindow, which decides whether to show the window. Closing the window runs
 * HandleViewClosed and then ShutDown.
 */
namespace Dormerio.WindowsInstallerXml
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using System.Net;
   using System.Text;
   using System.Threading;
   using System.Windows;
   using System.Windows.Input;
   using System.Windows.Markup;
   using System.Xml.Linq;
   using Dormerio.Contracts;
   using Dormerio.Dialogs;
   using Dormerio.Enums;
   using Dormerio.Helper;
   using Dormerio.Helper.PrettyException;
   using Dormerio.Services;
   using Dormerio.Models;
   using Dormerio.Properties;
   using Dormerio.ViewModels;
   using GlobalIncludes__ObvoNia_UtilityLanguage;
   using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
   using Newtonsoft.Json;
   using Ookii.Dialogs.Wpf;
   using Application = System.Windows.Application;
   using Button = System.Windows.Controls.Button;
   using MessageBox = System.Windows.MessageBox;


   public class Bang : BootstrapperApplication, IInstaller
   {
      /// <summary>
      /// Passed as the marker with every log entry from this class; it matches the default marker
      /// in ILoggingService.
      /// </summary>
      private const string DefaultMarker = "#L#";

      #region Services

      /// <summary>
      /// These service properties look up the service again on each access and throw if it is not
      /// registered. They only work once Run has registered the instances.
      /// </summary>
      private DormerioServices DormerioServices => 
         ServiceProvider.Current.GetService<DormerioServices>(ErrorAction.Exception);
      
      private LayoutConfigurationServices LayoutConfigurationServices => 
         ServiceProvider.Current.GetService<LayoutConfigurationServices>(ErrorAction.Exception);
      
      private IDetectionService DetectionService => 
         ServiceProvider.Current.GetService<IDetectionService>(ErrorAction.Exception);

      #endregion

      #region Private Properties

      /// <summary>
      /// Set in Run once the root view model exists, and set back to null by HandleViewClosed.
      /// LaunchUrl uses it without a null check, so it expects a live window.
      /// </summary>
      private Window View { get; set; }

      public XElement BootstrapperApplicationData{ get; private set; }

      private DialogService DialogService => ServiceProvider.Current.GetService<IDialogService>(ErrorAction.Exception) as DialogService;

      private DispatcherService DispatcherService => ServiceProvider.Current.GetService<IDispatcherService>(ErrorAction.Exception) as DispatcherService;

      private ILoggingService LoggingService { get; set; }

      private System.Windows.Threading.Dispatcher Dispatcher { get; set; }

      private ResourceHelper ResourceHelper => ServiceProvider.Current.GetService<ResourceHelper>(ErrorAction.Exception);

      /// <summary>
      /// Keeps CreateMainWindow from calling Show a second time while the window is already open,
      /// since install-state changes can fire repeatedly.
      /// </summary>
      private bool IsShowingView { get; set; }

      #endregion

      /// <summary>
      /// Initializes a new instance of the <see cref="Bang"/> class.
      /// </summary>
      public Bang()
      {
         // Logging is created in the constructor so it is ready before Run registers any services;
         // it is later passed on and registered as ILoggingService.
         this.LoggingService = new LoggingService(this);
         // Sets TLS 1.2 as the only protocol for ServicePointManager-based web connections in this
         // process.
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      }


      #region IInstaller Members

      /// <summary>
      /// Launch Uri
      /// </summary>
      /// <param name="uri">Uri to launch; can be http:// or file://</param>
      public void LaunchUrl(string uri)
      {
         // The wait cursor shows while the shell resolves the target; the finally block puts the
         // old cursor back even when Start throws.
         var oldCursor = this.View.Cursor;
         this.View.Cursor = Cursors.Wait;
         try
         {
            using (var process = new Process())
            {
               process.StartInfo.FileName = uri;
               // With shell execute, an http link opens in the default browser and a file path
               // opens in the program associated with its type.
               process.StartInfo.UseShellExecute = true;
               process.StartInfo.Verb = "open";
               process.Start();
            }
         }
         catch (Exception exception)
         {
            // A failed launch is only logged, so the user gets no message box.
            this.LoggingService?.Log(LogLevel.Error, exception.Message, DefaultMarker, nameof(LaunchUrl));
         }
         finally
         {
            this.View.Cursor = oldCursor;
         }
      }

      /// <summary>
      /// Launch Uri if an internet connection is available 
      /// </summary>
      /// <param name="connectedUri">Uri of an internet connection is available</param>
      /// <param name="fallbackUri">Uri if no internet connection is awailable</param>
      public void LaunchConnectedUrl(string connectedUri, string fallbackUri)
      {
         // Decides which address to open on each call, so a lost connection changes the target at
         // the next click.
         if (ServiceProvider.InstallationViewModel.CheckForInternetConnection())
         {
            this.LaunchUrl(connectedUri);
         }
         else
         {
            this.LaunchUrl(fallbackUri);
         }
      }


      /// <summary>
      /// Plans Action
      /// </summary>
      /// <param name="action"><see cref="LaunchAction"/> To specify planned action</param>
      public void Plan(LaunchAction action)
      {
         var engineModel = ServiceProvider.EngineModel;
         // A non-zero Result means an earlier step has already failed or ended the run, so no new
         // plan is started.
         if (engineModel.Result != 0)
         {
            return;
         }

         engineModel.PlannedAction = action;
         engineModel.Engine.Plan(engineModel.PlannedAction);
      }

      /// <summary>
      /// Plans Layout
      /// </summary>
      public void PlanLayout()
      {
         var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
         // Without a layout directory on the command line, the user picks one. The current
         // directory is the default and the folder dialog's start point.
         if (string.IsNullOrEmpty(engineModel.Command.LayoutDirectory))
         {
            engineModel.LayoutDirectory = Directory.GetCurrentDirectory();
            var folderBrowserDialog = new VistaFolderBrowserDialog
                                      {
                                         Multiselect = false,
                                         AllowNonStoragePlaces = false,
                                         SelectedPath = Directory.GetCurrentDirectory()
                                      };
            if (this.DialogService.ShowDialog(folderBrowserDialog))
            {
               engineModel.LayoutDirectory = folderBrowserDialog.SelectedPath;
               Plan(engineModel.Command.Action);
            }
            else
            {
               // Cancelling the folder dialog ends the whole setup, because layout cannot go on
               // without a target.
               this.Close();
               this.ShutDown();
            }
         }
         else
         {
            engineModel.LayoutDirectory = engineModel.Command.LayoutDirectory;
            Plan(engineModel.Command.Action);
         }
      }

      /// <summary>
      /// Closes the UI
      /// </summary>
      public void Close()
      {
         this.View?.Close();
      }

      /// <summary>
      /// Shutdown the process
      /// </summary>
      public void ShutDown()
      {
         ServiceProvider.Current.Close();
         // If the dispatcher is already shutting down, some earlier path has started the exit, so
         // the GC and shutdown steps are skipped.
         if (this.Dispatcher?.HasShutdownStarted ?? false)
         {
            return;
         }

         GC.Collect();
         GC.WaitForPendingFinalizers();

         // With no dispatcher, CheckAccess gives null and the branch counts as true, and the
         // null-conditional call then does nothing. From another thread, the shutdown is
         // marshalled to the dispatcher's own thread.
         if (this.Dispatcher?.CheckAccess() ?? true)
         {
            this.Dispatcher?.InvokeShutdown();
         }
         else
         {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
               this.Dispatcher.InvokeShutdown();
            }));
         }
      }

      #endregion

      /// <summary>
      /// Run IBootstrapperApplication WixExtension
      /// </summary>
      protected override void Run()
      {
         this.LoggingService?.Log(LogLevel.Verbose, "Running the WiX BA.", DefaultMarker);

         var engineModel = new EngineModel(this);
         // WorkingFolder is set first so engine strings formatted later can refer to the working
         // directory.
         engineModel.SetEngineVariable("WorkingFolder", engineModel.WorkingDirectory);

         var lightSetup = false;
         var buildConfigurationFullName = Path.Combine(engineModel.WorkingDirectory, "buildConfiguration.txt");
         if (File.Exists(buildConfigurationFullName))
         {
            // here we get the info about the install source
            DormerioServices.FullNameOfSource = buildConfigurationFullName;
            // Any line containing LightSetup switches the root view model to the light setup
            // variant; the rest of the file is not parsed here.
            lightSetup = File.ReadLines(buildConfigurationFullName).FirstOrDefault(x => x.Contains("LightSetup")) != null;
         }

         var dormerioServices = new DormerioServices();
         this.SetupEssentialsInServiceProvider(engineModel, dormerioServices, this.LoggingService);

         var forceUiCulture = dormerioServices.Configuration.ForceUiCulture;
         // A ForceUiCulture of zero means "not forced", so the LCID comes from the engine's
         // UserUILanguageID. For example, 1031 gives the two-letter name "de", and the thread runs
         // with the neutral culture "de" rather than "de-DE".
         var configuredLanguageId = forceUiCulture == 0
                       ? Int32.Parse(this.Engine.FormatString("[UserUILanguageID]"))
                       : forceUiCulture;
         var culture = new CultureInfo(CultureInfo.GetCultureInfo(configuredLanguageId).TwoLetterISOLanguageName);

         Thread.CurrentThread.CurrentCulture = culture;
         Thread.CurrentThread.CurrentUICulture = culture;
         CultureInfo.DefaultThreadCurrentCulture = culture;
         CultureInfo.DefaultThreadCurrentUICulture = culture;
         // The generated resource class is switched too, so every Resources text lookup uses the
         // chosen language.
         Resources.Culture = culture;

         // Work Around: Texts are not automatically translatable 
         var xmlLang = XmlLanguage.GetLanguage(culture.TwoLetterISOLanguageName);

         // WPF elements default their Language to en-US whatever the thread culture is. Overriding
         // the metadata makes bindings and formatting follow the chosen language. OverrideMetadata
         // may only be called once per type, so Run must not run twice in one AppDomain.
         FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(xmlLang));

         FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.Documents.TextElement),
            new FrameworkPropertyMetadata(xmlLang));

         ServiceProvider.Current.RegisterInstance(new ResourceHelper());

         ServiceProvider.Current.RegisterInstance<IInstaller>(this);
         ServiceProvider.Current.RegisterInstance<IDetectionService>(new DetectionService(this, this));
         ServiceProvider.Current.RegisterInstance<IDialogService>(new DialogService());
         ServiceProvider.Current.RegisterInstance<IDispatcherService>(new DispatcherService());
         ServiceProvider.Current.RegisterInstance(new DetectionModel());
         ServiceProvider.Current.RegisterInstance(new PlanModel());
         ServiceProvider.Current.RegisterInstance(new LayoutConfigurationServices());
         ServiceProvider.Current.RegisterInstance(new MultiPassModel());
         ServiceProvider.Current.RegisterInstance(new SysTestModel());
         ServiceProvider.Current.RegisterInstance(new PreviousDormerioViewModel());
         ServiceProvider.Current.RegisterInstance(new LocalizationViewModel());

         // Engage(0) runs after the base services are registered, and Engage(1) later runs after
         // the view models; these two calls keep that order.
         ServiceProvider.Current.Engage(0);

         // Captures the dispatcher of the thread running Run; ShutDown later uses it to end the
         // Dispatcher.Run loop below.
         this.Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

         this.LoggingService?.LogContent(engineModel.Command);

         string sourceDirectory = this.Engine.StringVariables["WixBundleSourceProcessFolder"];
         // The layout configuration is read from both the folder the bundle was started from and
         // the working folder.
         this.LayoutConfigurationServices.ReadConfiguration(sourceDirectory, engineModel.WorkingDirectory);

         var bootstrapperApplicationDataFile =
            Path.Combine(engineModel.WorkingDirectory, "BootstrapperApplicationData.xml");
         if (File.Exists(bootstrapperApplicationDataFile))
         {
            using (var reader = new StreamReader(bootstrapperApplicationDataFile))
            {
               XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
               var xml = reader.ReadToEnd();
               var xdocument = XDocument.Parse(xml);
               // Only the root element is kept; it stays null if the file exists but has no
               // element with that name in the namespace.
               this.BootstrapperApplicationData = xdocument.Element(ns + "BootstrapperApplicationData");
            }

            // Shared statically with DetectionModel so detection code can read package data
            // without a reference to this class.
            Models.DetectionModel.BootstrapperApplicationData = this.BootstrapperApplicationData;

            var version = ServiceProvider.EngineModel.Version;
            // Builds one log line of name=value pairs, starting with the bundle version and
            // followed by the attributes of the first child element. For example, version 2.1 and
            // a child with A="x" log "WixBundleVersion=2.1;A=x".
            var attributes = new List<string> {$"WixBundleVersion={version}"};
            if (this.BootstrapperApplicationData?.FirstNode is XElement node)
            {
               attributes.AddRange(from i in node.Attributes()
                                   select i.Name + "=" + i.Value);
            }

            this.LoggingService?.Log(LogLevel.Standard, string.Join(";", attributes), DefaultMarker);
         }

         var buildTag = string.Empty;
         var buildConfiguration = this.DormerioServices.Configuration;
         // The Build* engine variables are only defined when the configuration is valid, so
         // conditions on them in the bundle see them as unset otherwise.
         if (buildConfiguration.Valid)
         {
            engineModel.SetEngineVariable("BuildTag", buildConfiguration.Tag);
            engineModel.SetEngineVariable("BuildName", buildConfiguration.Name);
            engineModel.SetEngineVariable("BuildVersion", buildConfiguration.Version);
            engineModel.SetEngineVariable("BuildReg", buildConfiguration.Reg);
            engineModel.SetEngineVariable("BuildConfigurationPath", buildConfigurationFullName);
         }

         // This is the case where the bundle is being removed as part of an upgrade by a related
         // bundle; PackageTrim then carries the build tag to the engine.
         if (ServiceProvider.EngineModel.Command.Relation == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelationType.Upgrade 
            && ServiceProvider.EngineModel.Command.Action == LaunchAction.Uninstall)
         {
            engineModel.SetEngineVariable("PackageTrim", buildConfiguration.Tag);
         }

         try
         {
            // Both paths use the configured LCID, so a forced UI culture also picks the license
            // and help language.
            var licensePath = GetPath(engineModel.WorkingDirectory, configuredLanguageId, "license");
            var hlpFilePath = GetPath(engineModel.WorkingDirectory, configuredLanguageId, "help");

            // Only the top level of the working folder is searched, and the trailing wildcard also
            // matches names with extra text after .png.
            var images = Directory.GetFiles(engineModel.WorkingDirectory, "Setup*.png*", SearchOption.TopDirectoryOnly)
                                  .ToArray();
            SetupViewModel(engineModel.ShowUi, licensePath, hlpFilePath, images, lightSetup);

            ServiceProvider.Current.Engage(1);

            var installationViewModel = ServiceProvider.Current.GetService<InstallationViewModel>(ErrorAction.Exception);
            installationViewModel.ReadSettingsFile(sourceDirectory);

            // buildTag is never changed after its initialisation above, so the headline takes the
            // build name whenever the configuration is valid.
            if (buildConfiguration.Valid && buildTag == string.Empty)
            {
               installationViewModel.Headline = buildConfiguration.Name;
            }

            var rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
            this.View = new RootView(rootViewModel, this.DialogService);
            this.View.Language = xmlLang;
            // Gives ResourceHelper the window's resource dictionary, which only exists once
            // RootView is constructed.
            ResourceHelper.Resources = this.View.Resources;
            this.View.Closing += this.HandleViewClosing;
            this.View.Closed += this.HandleViewClosed;

            // The window is registered before detection starts, so dialogs and the window handle
            // passed below refer to it.
            this.DialogService.RegisterMainWindow(this.View);

            var dispatcher = this.View?.Dispatcher ?? this.Dispatcher;
            this.DispatcherService.RegisterDispatcher(dispatcher);

            this.LoggingService.Log(LogLevel.Verbose, "Starting detection.", DefaultMarker);
            // Detection continues asynchronously. When it completes, InitialiseAfterDetection runs
            // and, through install-state changes, reaches CreateMainWindow.
            this.DetectionService.RunDetection(
               this.DialogService.GetWindowHandle(), 
               installationViewModel.InitialiseAfterDetection);

            // Blocks this thread until ShutDown calls InvokeShutdown; only then does Run go on to
            // Engine.Quit.
            System.Windows.Threading.Dispatcher.Run();
         }
         catch (Exception exception)
         {
            // A crashed setup must not report success to whoever started it.
            engineModel.Result = unchecked((int)0x80070643);
            var progress = ServiceProvider.Current.GetService<ProgressViewModel>(ErrorAction.Null);
            var logging = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
            var logFile = engineModel.Engine.StringVariables["WixBundleLog"];
            var bundleName = engineModel.Engine.StringVariables["WixBundleName"];
            var bundleVersion = engineModel.Engine.StringVariables["WixBundleVersion"];
            // These exception messages mark a failed settings upgrade because no previous
            // installation was found. They get a specific user message rather than the generic
            // one.
            if (exception.Message == "UpgradeViewRadio" || exception.Message.Contains("activePrevious"))
            {
               var message = $"{Resources.Error_SettingsUpgrade}\n{Resources.Error_NoPreviousDormerio}";
               logging?.Log(LogLevel.Error, message, DefaultMarker);
               if (engineModel.ShowUi)
               {
                  MessageBox.Show(message, $"{bundleName} {bundleVersion}", MessageBoxButton.OK, MessageBoxImage.Error);
               }

               if (progress?.WriteToPipe == true)
               {
                  progress.PipePatchInstaller.WriteLine($"ERROR:{message}", closePipe: true);
               }
            }
            else if (logging != null)
            {
               // The pretty string lists nested exceptions in ascending order, down to depth 4.
               logging.Log(LogLevel.Error, exception.ToPrettyString(ExceptionOrder.Ascending, 4), DefaultMarker);
               if (Debugger.IsAttached)
               {
                  Debugger.Break();
               }
               else if (engineModel?.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
               {
                  MessageBox.Show($"A serious error occurred.\nFor further information see {logFile}.", $"{bundleName} {bundleVersion}");
               }

               if (progress?.WriteToPipe == true)
               {
                  progress.PipePatchInstaller.WriteLine(
                     $"ERROR:A serious error occurred.\nFor further information see {logFile}",
                     closePipe: true);
               }
            }
         }

         this.LoggingService.Log(LogLevel.Standard, $"Closing with {engineModel.Result}.", DefaultMarker);
         // The engine quit code is the Result set during the run, so failures recorded in
         // EngineModel decide the process exit code.
         this.Engine.Quit(engineModel.Result);
      }

      private string GetPath(string workingFolder, int lcid, string key)
      {
         var tag2 = Languages.Format_2Letter.ToList();
         string tag = null;
         var path = string.Empty;
         var culture = CultureInfo.GetCultureInfo(lcid);
         // The LCID maps to a three-letter file prefix: en-US gives "USA", a known two-letter
         // language takes the item at the same index in Format_3Letter, and anything else takes
         // Format_3Letter[0]. Both language arrays must therefore be kept in the same order.
         if (culture == null)
         {
            tag = "eng";
         }
         else
         {
            if (culture.Name == "en-US")
            {
               tag = "USA";
            }
            else if (tag2.Contains(culture.TwoLetterISOLanguageName))
            {
               var index = tag2.IndexOf(culture.TwoLetterISOLanguageName);
               tag  = Languages.Format_3Letter[index];
            }
            else
            {
               tag = Languages.Format_3Letter[0];
            }
         }

         // The license lookup tries, in order, tagLicense.rtf, tagLicense.txt, EngLicense.rtf and
         // EngLicense.txt. If none exists, the last candidate is still returned after logging, so
         // callers get a path that may not exist.
         if (key.Equals("license", StringComparison.OrdinalIgnoreCase))
         {
            path = Path.Combine(workingFolder, tag + "License.rtf");
            if (!File.Exists(path))
            {
               path = Path.Combine(workingFolder, tag + "License.txt");
            }

            if (!File.Exists(path))
            {
               path = Path.Combine(workingFolder, "EngLicense.rtf");
            }

            if (!File.Exists(path))
            {
               path = Path.Combine(workingFolder, "EngLicense.txt");
            }

            if (!File.Exists(path))
            {
               this.LoggingService?.Log(LogLevel.Standard,
                  $"Can't find license text for ({culture}) in directory ({workingFolder}).", DefaultMarker);
            }
         }
         else if (key.Equals("help", StringComparison.OrdinalIgnoreCase))
         {
            // The help file falls back from tagInstall.pdf to EngInstall.pdf in the same way. A
            // key other than license or help returns an empty string.
            path = Path.Combine(workingFolder, tag + "Install.pdf");
            if (!File.Exists(path))
            {
               path = Path.Combine(workingFolder, "EngInstall.pdf");
            }

            if (!File.Exists(path))
            {
               this.LoggingService?.Log(LogLevel.Standard,
                  $"Can't find Help file for ({culture}) in directory ({workingFolder}).", DefaultMarker);
            }
         }

         return path;
      }

      /// <summary>
      /// Create objects and register them.
      /// </summary>
      private void SetupEssentialsInServiceProvider(
         EngineModel engineModel,
         DormerioServices dormerioServices,
         ILoggingService loggingService)
      {
         // These three are registered first because Run resolves them through the service
         // properties right after this method returns.
         ServiceProvider.Current.RegisterInstance(dormerioServices);
         ServiceProvider.Current.RegisterInstance(engineModel);
         ServiceProvider.Current.RegisterInstance(loggingService);

         LocalMachine localMachine = null;
         var configuration = dormerioServices.Configuration;
         // The default file lives in the user profile and is named from tag, version and
         // LocalConfiguration joined with dots. For example, Tag "ABC" and Version "1.2" give
         // ABC.1.2.LocalConfiguration.
         var defaultFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            string.Join(".", configuration.Tag, configuration.Version, "LocalConfiguration"));
         var fileInfo = FileSelectBox.Run(defaultFileName);
         if (fileInfo != null && fileInfo.Exists)
         {
            try
            {
               loggingService?.Log(LogLevel.Standard, "Loading " + fileInfo.FullName, DefaultMarker);
               var rawJson = File.ReadAllText(fileInfo.FullName);
               localMachine = JsonConvert.DeserializeObject<LocalMachine>(rawJson);
            }
            catch (Exception exception)
            {
               // A read or JSON error is logged and not rethrown, so setup goes on with default
               // local machine settings.
               loggingService?.Log(LogLevel.Standard,
                  $"Failed reading of LocalMachine {exception.ToPrettyString(ExceptionOrder.Ascending, 4)}", DefaultMarker);
            }
         }

         // Registers a default instance when no file was chosen, reading failed, or the JSON gave
         // null, so consumers always find a LocalMachine.
         ServiceProvider.Current.RegisterInstance(localMachine ?? new LocalMachine());
      }

      private void SetupViewModel(bool showUI, string licensePath, string hlpFilePath, string[] bgImagePath, bool isLightSetup)
      {
         // Without a UI, the root view model gets no state-change callback, no license or help
         // paths and no images, so CreateMainWindow is never reached through it.
         var rootViewModel = showUI
                                ? new RootViewModel(this.HandleInstallStateChanged, licensePath, hlpFilePath, bgImagePath, isLightSetup)
                                : new RootViewModel(null, string.Empty, string.Empty, null, isLightSetup);

         ServiceProvider.Current.RegisterInstance(rootViewModel);
         // The page view models are registered after RootViewModel because the installation and
         // progress view models take it in their constructors.
         ServiceProvider.Current.RegisterInstance(new InstallationViewModel(rootViewModel));
         ServiceProvider.Current.RegisterInstance(new ProgressViewModel(rootViewModel));
         ServiceProvider.Current.RegisterInstance(new ModifyViewModel());
         ServiceProvider.Current.RegisterInstance(new FeatureViewModel());
         ServiceProvider.Current.RegisterInstance(new PathViewModel());
         ServiceProvider.Current.RegisterInstance(new MiscViewModel());
         ServiceProvider.Current.RegisterInstance(new VersionViewModel());
         ServiceProvider.Current.RegisterInstance(new CommandViewModel());
      }


      public void HandleInstallStateChanged()
      {
         this.CreateMainWindow();
      }

      private void CreateMainWindow()
      {
         var engineModel = ServiceProvider.Current.GetService<EngineModel>(ErrorAction.Exception);
         var rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
         // A resumed run that is still waiting tells the user about the resume, but only in full
         // display.
         if (rootViewModel.InstallState == InstallationState.Waiting && rootViewModel.DetectState == DetectionState.Resume)
         {
            if (engineModel.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
            {
               var installationViewModel = ServiceProvider.InstallationViewModel;
               MessageBox.Show(Resources.Txt_Resume, installationViewModel.Headline, MessageBoxButton.OK, MessageBoxImage.Information);
            }
         }

         // Full display without layout proceeds only while Waiting, and full display with layout
         // only while Applying. Passive display also proceeds only while Applying. Any other
         // display mode always proceeds.
         var proceed = (rootViewModel.InstallState == InstallationState.Waiting ||
                        engineModel.Command.Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full ||
                        engineModel.Command.Action == LaunchAction.Layout) &&
                       (rootViewModel.InstallState == InstallationState.Applying ||
                        engineModel.Command.Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full ||
                        engineModel.Command.Action != LaunchAction.Layout) &&
                       !(rootViewModel.InstallState != InstallationState.Applying &&
                         engineModel.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive);

         if (proceed)
         {
            // A waiting run where the installed packages are newer than the bundle cannot update.
            // The message lists each downgraded package with its installed and bundled values, and
            // then setup ends.
            if (rootViewModel.InstallState == InstallationState.Waiting &&
                rootViewModel.DetectState == DetectionState.NewerWithDowngrade)
            {
               //A current version is related,which seems to be newer
               var versionViewModel = ServiceProvider.Current.GetService<VersionViewModel>(ErrorAction.Exception);
               var comparisonResult = versionViewModel.BuildVersionComparison(true, true);
               var message = new StringBuilder();
               message.AppendLine("Your current installation cannot be updated with the current installer because the following Msi packages on your computer have a later creation time than those included in the installer:\n");
               foreach (var r in comparisonResult)
               {
                  if (r.IsDowngrade()) message.AppendLine(r.DisplayName + " Computer:" + r.Related + " Installer:" + r.Bundle);
               }
               message.AppendLine("\nIf you are using installers from different servers, this may be because they were created at a different time. Once created, packages will only be updated in subsequent builds if the content changes.");
               MessageBox.Show(message.ToString());
               this.Close();
               ShutDown();
            }
            else
            {
               // Showing happens only once; the splash screen is closed after the window appears,
               // and the flow starts after that.
               if (this.View != null && !this.IsShowingView)
               {
                  this.IsShowingView = true;
                  this.View.Show();
                  this.Engine.CloseSplashScreen();
                  rootViewModel.InitFlow();
               }
            }
         }
      }

      private void HandleViewClosed(object sender, EventArgs e)
      {
         // Unhooking the handlers and clearing the window and dispatcher registrations stops the
         // services from using the closed window before the process shuts down.
         this.IsShowingView = false;
         if (this.View != null)
         {
            this.View.Closing -= this.HandleViewClosing;
            this.View.Closed -= this.HandleViewClosed;
         }
         this.DispatcherService.RegisterDispatcher(null);
         this.DialogService.RegisterMainWindow(null);
         if (this.View?.Dispatcher?.HasShutdownStarted ?? false)
         {
            this.View?.Dispatcher?.InvokeShutdown();
         }

         this.View = null;
         this.ShutDown();
      }

      private void HandleViewClosing(object sender, CancelEventArgs e)
      {
         var rootViewModel = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
         if (rootViewModel == null)
         {
            return;
         }

         // During applying, detecting or initializing, a close request is turned into the cancel
         // command. The window stays open until the run itself ends.
         if ((rootViewModel.InstallState == InstallationState.Applying ||
             rootViewModel.InstallState == InstallationState.Detecting) ||
            rootViewModel.InstallState == InstallationState.Initializing)
         {
            e.Cancel = true;
            if (rootViewModel.CancelCommand?.CanExecute(null) ?? false)
            {
               rootViewModel.CancelCommand.Execute(null);
            }
         }
      }
   }
}
