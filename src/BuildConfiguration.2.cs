using Dormerio.Contracts;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dormerio
{
    /// <summary>
    /// Values are read from the main key/value file, and a tweak file, when loaded, overrides
    /// entries key by key.
    /// </summary>
    public struct BuildConfiguration : IRegAndVersion
    {
        // File contents
        private Dictionary<string, string> mainContent;
        private Dictionary<string, string> tweakContent;

        /// <summary>
        /// A parameterless constructor on a struct needs C# 10 or later;
        /// default(BuildConfiguration) skips it, which leaves the same null and false values.
        /// </summary>
        public BuildConfiguration()
        {
            this.mainContent = null;
            this.tweakContent = null;
            this.Valid = false;
        }

        public bool Valid { get; private set; }

        public string Name { get => this.Read("Name"); }

        public string Version { get => this.Read("Version"); }

        public string Tag { get => this.Read("Tag"); }

        public string Reg { get => this.Read("Reg"); }

        public string UpgradeOption { get => this.Read("UpgradeOption"); }

        public string IncludeSetupSchedTasks { get => this.Read("IncludeSetupSchedTasks"); }

        public string WibuVersion { get => this.Read("WibuVersion"); }

        public int ForceUiCulture
        {
            get
            {
                string uiOption = this.Read("ForceUiCulture");
                // A missing or non-numeric value gives 0.
                return int.TryParse(uiOption, out int forceUI) ? forceUI : 0;
            }
        }

        public Version FileVersion
        {
            get
            {
                string key = "FileVersion";
                // Read returns an empty string when the key is missing, and that fails to parse,
                // so the result is null.
                if (System.Version.TryParse(this.Read(key), out Version v))
                {
                    return v;
                }
                return null;
            }
        }

        /// <summary>
        /// Read the file content data related to the given table name.
        /// Rewrite tableName_I to I to enable parsing as keyValue content.
        /// </summary>
        /// <param name="name">The class name.</param>
        /// <returns>The key/value pair content.</returns>
        public string[] ReadTable(string name)
        {
            // To use similar parser to read from keyValue file.
            string tableName = name + "_";
            // Keys are rewritten by dropping the table prefix. For example,
            // "ContentNugget_A_Splits" with table "ContentNugget" becomes "A_Splits".
            int offset = tableName.Length;

            var result = new List<string>();
            // Only keys in the main file are listed; a tweak can change a value but cannot add a
            // key.
            foreach (string v in this.mainContent.Keys)
            {
                if (v.StartsWith(tableName))
                {
                    string entry;
                    if (this.tweakContent != null && this.tweakContent.ContainsKey(v))
                    {
                        // Has tweak.
                        entry = v.Substring(offset) + "=" + this.tweakContent[v];
                        ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Reading tweak content for BuildConfiguration " + v + "=" + this.tweakContent[v] + ".", "#L#");
                    }
                    else
                    {
                        // Rewrite <className_I> key and add to the result.
                        entry = v.Substring(offset) + "=" + this.mainContent[v];
                    }

                    result.Add(entry);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the root content data associated with the specified key.
        /// </summary>
        /// <param name="key">The name of the value to get.</param>
        /// <returns>The value if found else an empty string</returns>
        public string Read(string key)
        {
            string retVal = string.Empty;
            // The tweak file wins over the main file for any key that both contain.
            if (this.tweakContent != null && this.tweakContent.ContainsKey(key))
            {
                retVal = this.tweakContent[key];
                ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Reading tweak content for BuildConfiguration " + key + "=" + retVal + ".", "#L#");
            }
            else if (this.mainContent != null && this.mainContent.ContainsKey(key))
            {
                retVal = this.mainContent[key];
            }
            else
            {
                // Log if no file context found.
                ServiceProvider.ILoggingService.Log(LogLevel.Error, "Can't read content for BuildConfiguration key.", "#L#");
            }

            // Callers cannot tell a missing key from a key whose value is empty.
            return retVal;
        }

        /// <summary>
        /// Checks the file contents are initialized and validated.
        /// </summary>
        public void CheckValid()
        {
            var content = this.mainContent;
            bool valid = true;

            // Every public string property counts as a required key, so adding a string property
            // makes its key mandatory. ForceUiCulture and FileVersion are not strings and stay
            // optional.
            foreach (var prop in typeof(BuildConfiguration).GetProperties())
            {
                if (prop.PropertyType == typeof(string))
                {
                    // Only the main content is checked, and it must already be loaded, otherwise
                    // this throws.
                    if (!content.ContainsKey(prop.Name))
                    {
                        valid = false;
                    }
                }
            }

            this.Valid = valid;
        }

        /// <summary>
        /// Read the content file for build configuration to this struct.
        /// Wrapper method for setting default behavior.
        /// </summary>
        /// <param name="tr">The text reader for stream, file</param>
        public void GetContentFromFile(TextReader tr)
        {
            this.mainContent = DormerioServices.ReadKeyValueFile(tr);
        }

        /// <summary>
        /// Read the tweak file for build configuration to this struct.
        /// Wrapper method for setting default behavior.
        /// </summary>
        /// <param name="tr">The text reader for stream, file</param>
        public void GetTweakFromFile(TextReader tr)
        {
            // Calling this again replaces the earlier tweak content rather than merging with it.
            this.tweakContent = DormerioServices.ReadKeyValueFile(tr);
        }

        public class ContentNugget
        {
            private Enums.OverwriteMode overwrite;
            private Enums.OptionFilter optionFilter;
            private bool localOrParallelPrg;
            private List<string> splits;
            private string contentRegion;
            private string[] ctrSplit;

            public ContentNugget()
            {
                this.overwrite = Enums.OverwriteMode.Never;
                this.International = new List<string>();
                this.optionFilter = Enums.OptionFilter.None;
                this.localOrParallelPrg = false;
                this.splits = new List<string>();
                this.contentRegion = string.Empty;
                this.InstallationRegion = Enums.RootDirectoryOption.Invalid;
                this.ctrSplit = null;
            }

            public List<string> PackageId
            {
                get
                {
                    // The pattern is "<region>[<split>][<ctrSplit>]" concancated for each array with the following rules:
                    // * Remove delimiters (use of empty strings not to confuse the indexes).
                    // * The split is base on the split types and a default empty, the rest of the splits are appended to the base.
                    // * No splits => returns empty list.
                    List<string> ids = new List<string>();

                    // Without Ctr, each split yields region+split. For example, region "R" with
                    // splits "a" and "" gives "Ra" and "R".
                    if (this.ctrSplit == null)
                    {
                        foreach (string split in this.splits)
                        {
                            ids.Add(this.contentRegion + split);
                        }
                    }
                    else
                    {
                        foreach (string split in this.splits)
                        {
                            foreach (string ctr in this.ctrSplit)
                            {
                                // This is a cross product: 2 splits by 3 ctr values give 6 ids.
                                ids.Add(this.contentRegion + split + ctr);
                            }
                        }
                    }

                    return ids;
                }
            }

            public Enums.OverwriteMode Overwrite { get => this.overwrite; set => this.overwrite = value; }

            public bool LocalOrParallelPrg { get => this.localOrParallelPrg; private set => this.localOrParallelPrg = value; }

            public List<string> International { get; private set; }

            public Enums.OptionFilter OptionFilter { get => this.optionFilter; set => this.optionFilter = value; }

            public List<string> Splits { get => this.splits; }

            public string ContentRegion { get => this.contentRegion; }

            public Enums.RootDirectoryOption InstallationRegion { get; private set; }

            public string[] CtrSplits { get => this.ctrSplit; }

            public static List<ContentNugget> Read(BuildConfiguration configuration)
            {
                // Entries look like "Name_Property=Value"; nuggets are grouped by Name.
                var keysForClass = configuration.ReadTable("ContentNugget");
                var nuggets = new Dictionary<string, ContentNugget>();

                // format is nuggetName_property=value
                // Hand-code for a few properties.
                foreach (string block in keysForClass)
                {
                    // Rewrite className_ to className and property=value to property and value.
                    string[] kv = block.Split(new char[] { '_', '=' });
                    if (kv.Length == 3)
                    {
                        string className = kv[0];
                        if (!nuggets.ContainsKey(className))
                        {
                            nuggets.Add(className, new ContentNugget());
                        }

                        ContentNugget nugget = nuggets[className];
                        switch (kv[1])
                        {
                            case "OverwriteMode":
                                // On a failed parse, TryParse writes the default value into the
                                // field, so the earlier value is lost even though the line is
                                // logged as ignored.
                                if (!Enum.TryParse(kv[2], true, out nugget.overwrite))
                                {
                                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                }

                                break;
                            case "International":
                                nugget.International = kv[2].Split(new char[] { ',' }).ToList();
                                break;
                            case "OptionFilter":
                                if (!Enum.TryParse(kv[2], true, out nugget.optionFilter))
                                {
                                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                }

                                break;
                            case "LocalOrParallelPrg":
                                // Only the first letter counts, so "Yes" and "Y" both mean true,
                                // and matching is case-sensitive.
                                if (kv[2].StartsWith("Y"))
                                {
                                    nugget.LocalOrParallelPrg = true;
                                }
                                else if (kv[2].StartsWith("N"))
                                {
                                    nugget.LocalOrParallelPrg = false;
                                }
                                else
                                {
                                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                }

                                break;
                            case "Splits":
                                string[] splits = null;
                                // A value with no comma that is empty or whitespace adds no
                                // splits.
                                if (kv[2].Contains(","))
                                {
                                    splits = kv[2].Split(new char[] { ',' });
                                }
                                else if (!string.IsNullOrWhiteSpace(kv[2]))
                                {
                                    splits = new string[] { kv[2] };
                                }

                                // Build the set per split
                                if (splits != null)
                                {
                                    foreach (string split in splits)
                                    {
                                        // Mind the null string
                                        if (split != "@")
                                        {
                                            nugget.splits.Add(split.Trim());
                                        }
                                        else
                                        {
                                            nugget.splits.Add(string.Empty);
                                        }
                                    }
                                }

                                break;
                            case "ContentRegion":
                                nugget.contentRegion = kv[2].Trim();
                                break;
                            case "InstallationRegion":
                                // Enum.Parse is case-sensitive and throws on an unknown name,
                                // unlike the other enum keys, which are logged and skipped.
                                nugget.InstallationRegion = (Enums.RootDirectoryOption)Enum.Parse(typeof(Enums.RootDirectoryOption), kv[2].Trim());
                                break;
                            case "Ctr":
                                // Ctr values are separated by spaces, not commas, and empty
                                // entries are dropped.
                                nugget.ctrSplit = kv[2].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                                break;
                            default:
                                ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                break;
                        }
                    }
                    else
                    {
                        ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                    }
                }

                // Create an array of all nuggets
                return nuggets.Values.ToList();
            }
        }
    }
}
