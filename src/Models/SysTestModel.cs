using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Helper.PrettyException;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Dormerio.Models
{
    /// <summary>
    /// Runs the system test tool, either visible or hidden, and keeps its result.
    /// </summary>
    public class SysTestModel : IServiceUser
    {
        private Process process;

        private string systestPath;
        private string developOption;

        public SysTestModel()
        {
            this.process = null;
            this.systestPath = null;
        }

        public void EngagingServiceHandler(ServiceProvider sp)
        {
            var engine = sp.GetService<EngineModel>(ErrorAction.Exception);
            // systestPath stays null when the tool is missing, and both run methods check for
            // that.
            var path = Path.Combine(engine.WorkingDirectory, "DormerioSysTest.EXE");
            this.systestPath = File.Exists(path) ? path : null;
            // Clears the archive bit on files that exist now, so at shutdown only files created or
            // changed later still have it and get deleted.
            this.RemoveArchiveFlagFromFileInWorkingDir();
            var dormerioService = sp.GetService<DormerioServices>(ErrorAction.Exception);
            // Every UpgradeOption other than "Release", including null, adds the develop switch;
            // the spaces around it separate it from the other arguments.
            this.developOption = (dormerioService.Configuration.UpgradeOption != "Release") ? " /develop " : string.Empty;
        }

        public void EngagingViewModelHandler(ServiceProvider sp)
        {
        }

        public void ClosingServiceHandler()
        {
            if (this.process != null)
            {
                if (!this.process.HasExited)
                {
                    this.process.CloseMainWindow();
                    // Gives the tool a second to close after the close request; it is not killed
                    // if it is still running.
                    Thread.Sleep(1000);
                }
            }
            // Deletes files whose archive bit was set after start-up, that is files written during
            // the session.
            this.RemoveArchiveFilesFromWorkingDir();
        }

        public void RunSystestWindow()
        {
            var log = ServiceProvider.ILoggingService;

            var path = this.systestPath; //path of DormerioSystest.exe
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    if (this.process != null)
                    {
                        // A process that has already exited is dropped so that a new one is
                        // started.
                        if (this.process.HasExited)
                        {
                            this.process = null;
                        }
                    }

                    if (this.process != null)
                    {
                        // If the close request is not sent, the old process is kept and no second
                        // window starts.
                        if (this.process.CloseMainWindow())
                        {
                            this.process = null;
                        }
                    }

                    if (this.process == null)
                    {
                        var workingDirectory = ServiceProvider.EngineModel.WorkingDirectory;

                        this.process = new Process();
                        this.process.StartInfo.FileName = path;
                        this.process.StartInfo.UseShellExecute = true;
                        this.process.StartInfo.Verb = "open";
                        // For example, an English culture gives "/lng:en", followed by " /develop
                        // " when that option is set.
                        this.process.StartInfo.Arguments = "/lng:" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName + this.developOption;
                        this.process.StartInfo.WorkingDirectory = workingDirectory;
                        this.process.Start();
                    }
                }
                catch (Exception ex)
                {
                    log.Log(LogLevel.Standard, $"RunSysTest: {ex.ToPrettyString()}", "#L#");
                }
            }
            else
            {
                log.Log(LogLevel.Standard, $"RunSysTest:No DormerioSystestPath", "#L#");
            }
        }

        public string[] RunSystestHidden()
        {
            var current = ServiceProvider.LocalMachine;
            var log = ServiceProvider.ILoggingService;
            var em = ServiceProvider.EngineModel;

            var z = new string[0];
            var m = em.Command.GetCommandLineArgs();
            // The switch is compared ignoring case and skips the test; the result is recorded as
            // Cancel.
            var one = m.Any(i => i.ToLowerInvariant() == "/h4rdw4r315600d");
            if (one)
            {
                current.SysTestResult = (int)SysTest.Cancel;
                z = new string[] { "OK:The test has been overwritten by command line argument." };
            }
            else if (current.GetSysTestResult() == SysTest.NoYet && !string.IsNullOrEmpty(systestPath))
            {
                var systest = systestPath;
                try
                {
                    using (var systemCheckerProcess = new Process())
                    {
                        systemCheckerProcess.StartInfo.FileName = systest;
                        systemCheckerProcess.StartInfo.UseShellExecute = true;
                        systemCheckerProcess.StartInfo.Verb = "open";
                        systemCheckerProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        systemCheckerProcess.StartInfo.WorkingDirectory = em.WorkingDirectory;
                        systemCheckerProcess.StartInfo.Arguments = "/lng:" + Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName + developOption + " /log";
                        systemCheckerProcess.Start();
                        // Waits at most 10 s. ExitCode throws if the process is still running; the
                        // catch then records Alt.
                        systemCheckerProcess.WaitForExit(10000); // Maybe better than the handler
                        var ec = systemCheckerProcess.ExitCode;
                        log.Log(LogLevel.Standard, string.Format("RunSystestHidden: {0}", ec), "#L#");
                        // Only Cancel, Throw and Pass pass through; every other exit code becomes
                        // Error.
                        current.SysTestResult = ec switch
                        {
                            (int)SysTest.Cancel => (int)SysTest.Cancel,
                            (int)SysTest.Throw => (int)SysTest.Throw,
                            (int)SysTest.Pass => (int)SysTest.Pass,
                            _ => (int)SysTest.Error
                        };
                        string filePath = System.IO.Path.Combine(em.WorkingDirectory, "DormerioSysTest.txt");
                        if (System.IO.File.Exists(filePath))
                            z = System.IO.File.ReadAllLines(filePath);
                    }
                }
                catch (Exception ex)
                {
                    log.Log(LogLevel.Standard, $"RunSystestHidden: {ex.ToPrettyString()}", "#L#");
                    current.SysTestResult = (int)SysTest.Alt;
                    z = new string[] { "Error:Exception was thrown." };
                }
            }
            return z;
        }

        private void RemoveArchiveFilesFromWorkingDir()
        {
            var em = ServiceProvider.EngineModel;
            string path = em.WorkingDirectory;
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
            {
                // Taking a snapshot first keeps deletions from changing the enumeration while it
                // runs.
                FileInfo[] fileInfos = di.EnumerateFiles().ToArray(); // To avoid infinite loops, enumerate the files before 
                foreach (var fileinfo in fileInfos)
                {
                    if ((fileinfo.Attributes & FileAttributes.Archive) != 0)
                    {
                        // A file that cannot be deleted is logged and skipped, so the rest are
                        // still processed.
                        try // cancelling in case of no privilege for deletion
                        {
                            fileinfo.Delete();
                        }
                        catch(Exception ex)
                        {
                            var log = ServiceProvider.ILoggingService;
                            log.Log(LogLevel.Standard, $"RemoveArchiveFilesFromWorkingDir: {ex.ToPrettyString()}", "#L#");
                        }
                    }
                }
            }
        }

        private void RemoveArchiveFlagFromFileInWorkingDir()
        {
            var em = ServiceProvider.EngineModel;
            string path = em.WorkingDirectory;
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
            {
                foreach (var fileinfo in di.EnumerateFiles())
                {
                    fileinfo.Attributes &= ~FileAttributes.Archive; //reset by bit mask ~ 0010 0000 (non-bit with a bit-flag 0010 0000)
                }
            }
        }

    }
}
