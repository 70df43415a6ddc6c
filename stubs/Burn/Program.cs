// Stand-in for Burn's start of a bundle: reads a bundle description, creates the real Bang through
// BootstrapperApplicationFactory with the engine stand-in, and runs it until it quits.
namespace Burn
{
    using System;
    using System.IO;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    public static class Program
    {
        /// <summary>Burn.exe bundle.txt [Install|Modify|Repair|Uninstall|Layout] [Full|Passive|None]</summary>
        public static int Main(string[] args)
        {
            var engine = new BurnEngine(File.ReadAllLines(args[0]));
            // Burn's built-in variable: the folder the setup was started from, here the bundle description's.
            if (!engine.Variables.ContainsKey("WixBundleSourceProcessFolder")) engine.Variables["WixBundleSourceProcessFolder"] = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            var action = args.Length > 1 ? (LaunchAction)Enum.Parse(typeof(LaunchAction), args[1], true) : LaunchAction.Install;
            var display = args.Length > 2 ? (Display)Enum.Parse(typeof(Display), args[2], true) : Display.Full;
            engine.Create(action, display).OnStartup();
            engine.WaitForQuit(-1);
            return engine.ExitCode ?? 1;
        }
    }
}
