using System.Collections.Generic;
using System.IO;
using Dormerio.Models;

using System.Text.RegularExpressions;

namespace Dormerio.Services.PreviousDormerio
{
    /// <summary>
    /// Parser of ne_upgrade.h file to get earlier Dormerio installation, named traces
    /// </summary>
    public class ReadUpgradeH
    {
        /// <summary>
        /// return the assumed full name of ne_upgrades.h file or null if not found
        /// </summary>
        private readonly string fullNameOfUpgradeH;

        private readonly List<Dictionary<string, string>> upg = [];

        public ReadUpgradeH()
        {
            var engineInformation = ServiceProvider.EngineModel;
            string fullName = Path.Combine(engineInformation.WorkingDirectory, "ne_upgrades.h");
            // If the file is not in the working directory, fullNameOfUpgradeH stays null and
            // nothing is read.
            if (File.Exists(fullName))
            {
                this.fullNameOfUpgradeH = fullName;
            }
        }

        public static readonly string BuildTag = "Build_Tag";

        /// <summary>
        /// should display in resources language 
        /// </summary>
        public static readonly string GuiText = "GUIText";

        public static readonly string RegKey = "Regkey";

        /// <summary>
        /// trigger for found traces of a different version
        /// </summary>
        public static readonly string Version = "Main_Release";

        /// <summary>
        /// Regex for normal upgrade
        /// </summary>
        private static readonly Regex Parser = new Regex("#define UPG(\\d)_(\\w*)\\s*\\\"(.*)\\\"");

        /// <summary>
        /// Regex for deleting upgrade installation
        /// </summary>
        private static readonly Regex ParserX = new Regex("#define UPX(\\d)_(\\w*)\\s*\\\"(.*)\\\"");

        /// <summary>
        /// return all traces of earlier installations
        /// </summary>
        /// <param name="lm"></param>
        public void NewReadTracesOfAnInstallationInLocalMachine(LocalMachine lm = null)
        {
            lm ??= ServiceProvider.LocalMachine;

            // don't parser every time
            if (this.upg.Count == 0 && lm.AllPrevious.Count == 0 && this.fullNameOfUpgradeH != null)
            {
                // The file is read only when nothing has been parsed yet and LocalMachine has no
                // previous entries. Later calls reuse the parsed sets.
                this.ReadFile(this.fullNameOfUpgradeH);
            }

            // "State" = off isn't used more
            this.upg.RemoveAll(dict => dict.ContainsKey("State") && dict["State"] == "Off");

            // Sets whose State is exactly "Off" (case-sensitive) have been removed. Each remaining
            // set, empty padding sets included, becomes one trace in set order.
            Models.PreviousDormerio.ReadTracesOfAnInstallation[] traces
                = new Models.PreviousDormerio.ReadTracesOfAnInstallation[this.upg.Count];
            for (int row_index = 0; row_index < this.upg.Count; row_index++)
            {
                traces[row_index] = new(this.upg[row_index]);
            }
            // This is called even with no traces, e.g. when the file is absent.
            lm.SetupReadTracesOfAnInstallation(traces);
        }

        public List<Dictionary<string, string>> Content
        {
            get => this.upg;
        }

        /// <summary>
        /// Get content as a list of dictionary with different key / value. 
        /// Skip of #ifndef or #endif
        /// </summary>
        /// <param name="fileName"></param>
        public void ReadFile(string fileName)
        {
            var output = File.ReadAllLines(fileName);
            foreach (string row in output)
            {
                (int set, string key, string val)? parse = ParseToTuple(row);
                if (parse != null)
                {
                    // The list is padded so index set - 1 exists. Gaps stay as empty dictionaries.
                    // Example: only UPX2 lines give four sets, the first three empty.
                    while (parse.Value.set > this.upg.Count)
                    {
                        this.upg.Add([]);
                    }
                    // A key repeated within one set throws here and is not caught.
                    this.upg[parse.Value.set - 1].Add(parse.Value.key, parse.Value.val);
                }
            }
        }

        /// <summary>
        /// input format "#define UPG1_Main_Release"{version info}""
        /// UPG7 used for UPX, deletion
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static (int set, string key, string val)? ParseToTuple(string input)
        {
            // Handle normal upgrade
            var m = Parser.Match(input);
            // The match is not anchored, and the value capture runs to the last quote on the line.
            // The index is a single digit.
            if (m.Success)
            {
                string[] w = new string[3];
                for (int ix = 1; ix < 4; ix++)
                {
                    w[ix - 1] = m.Groups[ix].Value;
                }
                if (int.TryParse(w[0], out var index))
                {
                    // UPGn maps to odd set 2n-1. Examples: UPG1 is set 1 and UPG3 is set 5.
                    return (1 + ((index - 1) * 2), w[1], w[2]);
                }
            }

            // Handle uninstall existing ones
            m = ParserX.Match(input);
            // UPG is tried first. UPXn maps to even set 2n, so UPX1 is set 2 and pairs with UPG1.
            if (m.Success)
            {
                string[] w = new string[3];
                for (int ix = 1; ix < 4; ix++)
                {
                    w[ix - 1] = m.Groups[ix].Value;
                }
                if (int.TryParse(w[0], out var index))
                {
                    return (2 + ((index - 1) * 2), w[1], w[2]);
                }
            }
            return null;
        }
    }
}
