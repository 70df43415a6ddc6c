/*
 * Wraps a Burn bootstrapper application and exposes its command, engine and selected engine
 * variables to the rest of the setup. The version and working directory are read once and kept,
 * while the layout directory and other variables are read from or written to the engine on each
 * access.
 */
using Dormerio.Contracts;
using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Dormerio.Models
{
  public class EngineModel
  {
    #region Constants

    /// <summary>
    /// Burn variable names; LayoutDirectory reads and writes the first, and Version reads the
    /// second.
    /// </summary>
    private const string BurnBundleLayoutDirectoryVariable = "WixBundleLayoutDirectory";
    private const string BurnBundleVersionVariable = "WixBundleVersion";

    #endregion Constants

    #region Variables

    private readonly string workingDirectory;

    private System.Version version;

    public const string DefaultCtr = "DefaultCountry";

    private LaunchAction plannedAction = LaunchAction.Unknown;

    #endregion Variables

    public EngineModel(BootstrapperApplication bootstrapper)
    {
      this.Bootstrapper = bootstrapper;
      // Directory of the assembly holding the runtime type of this object, fixed at construction.
      this.workingDirectory = Path.GetDirectoryName(this.GetType().Assembly.Location);
    }

    #region Properties

    public BootstrapperApplication Bootstrapper { get; }

    public Command Command
    {
      get { return this.Bootstrapper.Command; }
    }

    public Engine Engine
    {
      get { return this.Bootstrapper.Engine; }
    }

    public int Result
    { get; set; }

    public System.Version Version
    {
      get
      {
        // Read from the engine on first access and cached, so later changes to the variable are
        // not seen.
        if (this.version == null)
        {
          this.version = this.Engine.VersionVariables[BurnBundleVersionVariable];
        }
        return this.version;
      }
    }

    public string LayoutDirectory
    {
      get
      {
        // Gives null when the engine has no such variable, instead of reading a missing key.
        return (this.Engine.StringVariables.Contains(BurnBundleLayoutDirectoryVariable) ? this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable] : null);
      }
      set
      {
        this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable] = value;
      }
    }

    /// <summary>The build tag that Run sets from the build configuration; null while unset.</summary>
    public string Tag => this.Engine.StringVariables.Contains("BuildTag") ? this.Engine.StringVariables["BuildTag"] : null;

    public LaunchAction PlannedAction
    {
      get => this.plannedAction;
      // Every change is logged; the logging service must be registered, or the setter throws.
      set
      {
        var loggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Exception);
        loggingService.Log(LogLevel.Verbose, $"Change LaunchAction to {value}.", "#L#");
        this.plannedAction = value;
      }
    }

    public string WorkingDirectory
    {
      get { return this.workingDirectory; }
    }

    public bool ShowUi
    {
      get
      {
        // Full and Passive display modes count as showing a UI; every other mode, such as None or
        // Embedded, gives false.
        switch (this.Command.Display)
        {
          case Display.Full:
          case Display.Passive:
            return true;
          default:
            return false;
        }
      }
    }
    #endregion Properties

    /// <summary>
    /// Creates or overwrites the named string variable in the engine.
    /// </summary>
    public void SetEngineVariable(string name, string value)
    {
      this.Engine.StringVariables[name] = value;
    }

  }
}
