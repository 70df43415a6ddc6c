// Stand-in for the WiX v3 Burn engine (a Windows program that can't run here): keeps the engine
// variables, and on Detect, Plan and Apply calls the bootstrapper application's callbacks from a
// small bundle description, so the application computes the result itself.
namespace Burn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// The bundle description has one entry a line:
    /// "installed true", "package Id State [Version] [{ProductCode}] [Feature=State ...]", "related BundleId RelationType Version Operation",
    /// "relatedmsi PackageId ProductCode Version Operation", "variable Name Value",
    /// "fail Detect|Plan|Apply HResult" (that phase completes with the error), "restart required" (the apply asks for a restart).
    /// </summary>
    public class BurnEngine : IBootstrapperEngine
    {
        private const int NotFound = unchecked((int)0x80070490);
        private const int MoreData = unchecked((int)0x800700EA);
        private const int UserExit = unchecked((int)0x80070642);
        private readonly List<string[]> bundle;
        private readonly ManualResetEvent quit = new ManualResetEvent(false);

        public BurnEngine(IEnumerable<string> description)
        {
            this.bundle = description.Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length > 1 && !p[0].StartsWith("#")).ToList();
            foreach (var v in this.Entries("variable")) this.Variables[v[1]] = string.Join(" ", v.Skip(2));
            // Burn's built-in variable; a machine whose locale names no language counts as English (United States).
            if (!this.Variables.ContainsKey("UserUILanguageID")) this.Variables["UserUILanguageID"] = (CultureInfo.CurrentUICulture.LCID == CultureInfo.InvariantCulture.LCID ? 1033 : CultureInfo.CurrentUICulture.LCID).ToString();
        }

        public IBootstrapperApplication Application { get; set; }

        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();

        /// <summary>The request state the application planned for each package.</summary>
        public Dictionary<string, RequestState> Planned { get; } = new Dictionary<string, RequestState>();

        /// <summary>The state the application planned for each feature, as "PackageId/FeatureId".</summary>
        public Dictionary<string, FeatureState> PlannedFeatures { get; } = new Dictionary<string, FeatureState>();

        public LaunchAction? PlannedAction { get; private set; }

        public int? ExitCode { get; private set; }

        /// <summary>The application's answer to the end of the apply, Result.Restart to restart.</summary>
        public Result? ApplyCompleteResult { get; private set; }

        public List<string> Log { get; } = new List<string>();

        /// <summary>Creates the bootstrapper application as Burn's managed host does, from the running program's .config.</summary>
        public IBootstrapperApplication Create(LaunchAction action, Display display, ResumeType resume = ResumeType.None, RelationType relation = RelationType.None)
        {
            // Like Burn, writes the packages' properties into the application's working folder first.
            XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
            new XElement(ns + "BootstrapperApplicationData", this.Entries("package").Select(p => new XElement(ns + "WixPackageProperties",
                new XAttribute("Package", p[1]), new XAttribute("DisplayName", p[1]), p.Skip(3).Where(f => f.StartsWith("{")).Select(f => new XAttribute("ProductCode", f)),
                p.Skip(3).Where(f => Regex.IsMatch(f, @"^\d+(\.\d+)+$")).Select(f => new XAttribute("Version", f)))))
                .Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml"));
            var command = NewCommand(action, display, resume, relation);
            return this.Application = new BootstrapperApplicationFactory().Create(this, ref command);
        }

        /// <summary>The command line as Burn hands it to the application.</summary>
        public static Command NewCommand(LaunchAction action, Display display, ResumeType resume = ResumeType.None, RelationType relation = RelationType.None)
        {
            object command = new Command();
            var values = new Dictionary<string, object> { ["action"] = action, ["display"] = display, ["resume"] = resume, ["relation"] = relation, ["wzCommandLine"] = string.Empty };
            foreach (var v in values) typeof(Command).GetField(v.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(command, v.Value);
            return (Command)command;
        }

        public bool WaitForQuit(int milliseconds) => this.quit.WaitOne(milliseconds);

        public void GetPackageCount(out int pcPackages) => pcPackages = this.Entries("package").Count();

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            return this.Variables.TryGetValue(wzVariable, out string value) && long.TryParse(value, out pllValue) ? 0 : NotFound;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!this.Variables.TryGetValue(wzVariable, out string value)) return NotFound;
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return MoreData;
            }

            Marshal.Copy((value + "\0").ToCharArray(), 0, wzValue, value.Length + 1);
            pcchValue = value.Length;
            return 0;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            if (!this.Variables.TryGetValue(wzVariable, out string value) || !Version.TryParse(value, out _)) return NotFound;
            pqwValue = Pack(value);
            return 0;
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string value = Regex.Replace(wzIn, @"\[(\w+)\]", m => this.Variables.TryGetValue(m.Groups[1].Value, out string v) ? v : string.Empty);
            if (wzOut == null || pcchOut <= value.Length)
            {
                pcchOut = value.Length + 1;
                return MoreData;
            }

            wzOut.Clear().Append(value);
            pcchOut = value.Length;
            return 0;
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => this.FormatString(wzIn.Replace("[", "[\\[]"), wzOut, ref pcchOut);

        /// <summary>
        /// Only tells whether a variable of exactly that name exists; Burn evaluates the whole
        /// condition expression (comparisons, and, or, not) against its variables.
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf) => pf = this.Variables.ContainsKey(wzCondition);

        void IBootstrapperEngine.Log(LogLevel level, string wzMessage)
        {
            lock (this.Log) this.Log.Add(wzMessage);
            Console.WriteLine("[{0}] {1}", level, wzMessage);
        }

        /// <summary>
        /// Sends nothing and always answers 0; Burn passes these on to the parent engine of an
        /// embedded bundle.
        /// </summary>
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => pnResult = 0;

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => pnResult = 0;

        /// <summary>
        /// Keeps nothing, so no update is registered; Burn records the update source and hash for
        /// the bundle.
        /// </summary>
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
        }

        /// <summary>
        /// Ignored here; Burn uses the given local and download sources when it acquires payloads.
        /// </summary>
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
        }

        public void SetVariableNumeric(string wzVariable, long llValue) => this.Variables[wzVariable] = llValue.ToString();

        public void SetVariableString(string wzVariable, IntPtr wzValue) => this.Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);

        public void SetVariableVersion(string wzVariable, long qwValue) => this.Variables[wzVariable] = new Version((int)(qwValue >> 48), (int)(qwValue >> 32 & 0xFFFF), (int)(qwValue >> 16 & 0xFFFF), (int)(qwValue & 0xFFFF)).ToString();

        public void CloseSplashScreen()
        {
        }

        /// <summary>Like Burn, detects on the engine's own thread and returns at once.</summary>
        public void Detect(IntPtr hwndParent) => new Thread(this.RunDetect).Start();

        public void Plan(LaunchAction action)
        {
            this.PlannedAction = action;
            new Thread(this.RunPlan).Start();
        }

        /// <summary>
        /// Starts no elevated process and answers success; Burn launches its elevated companion
        /// engine here.
        /// </summary>
        public int Elevate(IntPtr hwndParent) => 0;

        public void Apply(IntPtr hwndParent) => new Thread(this.RunApply).Start();

        public void Quit(int dwExitCode)
        {
            this.ExitCode = dwExitCode;
            this.quit.Set();
        }

        /// <summary>
        /// Launches nothing; Burn starts the approved executable elevated.
        /// </summary>
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
        }

        private IEnumerable<string[]> Entries(string kind) => this.bundle.Where(p => p[0] == kind);

        private void RunDetect()
        {
            var app = this.Application;
            app.OnDetectBegin(this.Entries("installed").Any(p => p[1] == "true"), this.Entries("package").Count());
            foreach (var r in this.Entries("related"))
            {
                app.OnDetectRelatedBundle(r[1], Parse<RelationType>(r[2]), string.Empty, true, Pack(r[3]), Parse<RelatedOperation>(r[4]));
            }

            foreach (var p in this.Entries("package"))
            {
                app.OnDetectPackageBegin(p[1]);
                foreach (var r in this.Entries("relatedmsi").Where(r => r[1] == p[1]))
                {
                    app.OnDetectRelatedMsiPackage(p[1], r[2], true, Pack(r[3]), Parse<RelatedOperation>(r[4]));
                }

                foreach (var f in Features(p))
                {
                    app.OnDetectMsiFeature(p[1], f[0], Parse<FeatureState>(f[1]));
                }

                app.OnDetectPackageComplete(p[1], 0, Parse<PackageState>(p[2]));
            }

            app.OnDetectComplete(this.Failure("Detect"));
        }

        private void RunPlan()
        {
            var app = this.Application;
            app.OnPlanBegin(this.Entries("package").Count());
            foreach (var p in this.Entries("package"))
            {
                var state = RequestState.None;
                app.OnPlanPackageBegin(p[1], ref state);
                foreach (var f in Features(p))
                {
                    var feature = Parse<FeatureState>(f[1]);
                    app.OnPlanMsiFeature(p[1], f[0], ref feature);
                    lock (this.Planned) this.PlannedFeatures[p[1] + "/" + f[0]] = feature;
                }

                lock (this.Planned) this.Planned[p[1]] = state;
                app.OnPlanPackageComplete(p[1], 0, Parse<PackageState>(p[2]), state, ActionState.None, ActionState.None);
            }

            foreach (var r in this.Entries("related"))
            {
                var state = RequestState.None;
                app.OnPlanRelatedBundle(r[1], ref state);
                lock (this.Planned) this.Planned[r[1]] = state;
            }

            app.OnPlanComplete(this.Failure("Plan"));
        }

        /// <summary>
        /// Calls only OnApplyBegin, two OnProgress calls and OnApplyComplete and changes nothing on
        /// the machine; Burn also runs the cache and execute phases with their own callbacks and
        /// installs the planned packages.
        /// </summary>
        private void RunApply()
        {
            var app = this.Application;
            app.OnApplyBegin();
            int status = this.Failure("Apply");
            foreach (var percent in new[] { 50, 100 })
            {
                if (status == 0 && app.OnProgress(percent, percent) == Result.Cancel) status = UserExit;
            }

            var restart = this.Entries("restart").Any() ? ApplyRestart.RestartRequired : ApplyRestart.None;
            // The answer is only stored; Burn restarts the machine when the application answers
            // Restart to a required restart.
            this.ApplyCompleteResult = app.OnApplyComplete(status, restart);
        }

        /// <summary>A package line's Feature=State tokens, past its state, version and product code.</summary>
        private static IEnumerable<string[]> Features(string[] package) => package.Skip(3).Where(f => f.Contains("=")).Select(f => f.Split('='));

        private int Failure(string phase) => this.Entries("fail").Where(f => f[1] == phase).Select(f => Convert.ToInt32(f[2], 16)).FirstOrDefault();

        private static T Parse<T>(string text) where T : struct => (T)Enum.Parse(typeof(T), text, true);

        private static long Pack(string version)
        {
            var v = Version.Parse(version);
            return ((long)v.Major << 48) | ((long)v.Minor << 32) | ((long)Math.Max(v.Build, 0) << 16) | (long)Math.Max(v.Revision, 0);
        }
    }
}
