using Dormerio.Contracts;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Dormerio.Helper
{
    /// <summary>
    /// Class for logging helper
    /// </summary>
    public class LogHelper : IDisposable
    {
        /// <summary>
        /// The caller site
        /// </summary>
        private readonly string callSite;

        /// <summary>
        /// The preview status
        /// </summary>
        private readonly Dictionary<string, string> preStatus;

        /// <summary>
        /// The object name to be logged
        /// </summary>
        private object obj;

        /// <summary>
        /// The text to be added
        /// </summary>
        private List<string> addText;

        /// <summary>
        /// The log level to be added
        /// </summary>
        private List<LogLevel> addLevel;

        /// <summary>
        /// Flag to indicate the file is disposed
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogHelper"/> class
        /// </summary>
        /// <param name="obj">The variable name</param>
        public LogHelper(object obj)
        {
            // Frame 0 is this constructor and frame 1 its caller, whose method name starts the
            // header log line.
            StackTrace stackTrace = new StackTrace();
            MethodBase method = stackTrace.GetFrame(1).GetMethod();
            this.callSite = method.Name;
            this.addText = new List<string>();
            this.addLevel = new List<LogLevel>();
            this.preStatus = new Dictionary<string, string>();
            // Snapshot of the property values before the caller changes anything; Dispose compares
            // against it.
            ObjectExtensions.DumpProperties(obj, this.preStatus);
            this.obj = obj;
        }

        /// <summary>
        /// Dispose destructor
        /// </summary>
        ~LogHelper()
        {
            // The finalizer path logs nothing and only sets the disposed flag, because other
            // objects may already be finalized.
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            // Passing false here selects the path that writes the log.
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Logs the text with the given log level
        /// </summary>
        /// <param name="level">The log level</param>
        /// <param name="message">The message to log</param>
        public void Log(LogLevel level, string message)
        {
            this.addText.Add(message);
            this.addLevel.Add(level);
        }

        /// <summary>
        /// The dispose method for logging helper
        /// </summary>
        /// <param name="fromGc">A value indicating whether the invocation is from garbage collector</param>
        protected virtual void Dispose(bool fromGc)
        {
            var LoggingService = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
            if (!this.disposed)
            {
                if (!fromGc)
                {
                    // The second dump turns a changed value into "old->new", e.g. "1" becomes
                    // "1->2", and returns true if any value changed.
                    bool post = ObjectExtensions.DumpProperties(this.obj, this.preStatus);
                    bool both = this.addText.Count > 0;
                    // If nothing changed and no message was queued, Dispose writes nothing.
                    if ((post == true) || (both == true))
                    {
                        string addTextInLine = string.Empty;
                        if (both)
                        {
                            // The first queued message joins the header line; its own level is
                            // dropped because the header is always Verbose.
                            addTextInLine = this.addText[0];
                            this.addText.RemoveAt(0);
                            this.addLevel.RemoveAt(0);
                        }

                        // The header is tagged "#H#", the remaining messages by index, e.g. three
                        // queued messages give the header plus "#0#" and "#1#".
                        LoggingService?.Log(LogLevel.Verbose, this.callSite + this.Format(this.preStatus) + addTextInLine, "#H#");
                        this.obj = null;
                        string[] addTextArray = this.addText.ToArray();
                        LogLevel[] addLevelArray = this.addLevel.ToArray();
                        for (int i = 0; i < addLevelArray.Length; i++)
                        {
                            LoggingService?.Log(addLevelArray[i], addTextArray[i], string.Format("#{0}#", i));
                        }
                    }
                }

                // Set on both paths, so a second Dispose or a later finalizer does nothing.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Formats the preview status
        /// </summary>
        /// <param name="input">The preview status string value</param>
        /// <returns>The formatted return string</returns>
        private string Format(Dictionary<string, string> input)
        {
            StringBuilder addTextInLine = new StringBuilder();
            foreach (string key in input.Keys)
            {
                // Each key already holds the access marker and "=", e.g. "[rw]Count=" + "3" + ";".
                addTextInLine.Append(key + input[key] + ";");
            }

            return addTextInLine.ToString();
        }
    }
}
