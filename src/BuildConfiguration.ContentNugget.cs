/*
 * Turns the lines of a BuildConfiguration's "ContentNugget" table into ContentNugget objects and
 * builds the package ids each one stands for. Read groups lines of the form name_property=value by
 * their name part, creates a nugget the first time a name appears, and fills in the field for that
 * property. Malformed lines and unknown properties are logged and skipped. PackageId is not
 * stored: it is rebuilt on every get from contentRegion, splits and ctrSplit as Read left them.
 */
using Dormerio.Contracts;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dormerio
{
    public partial struct BuildConfiguration : IRegAndVersion
    {
        /// <summary>
        /// Holds one nugget's settings; nearly every setter is private, so values come from the
        /// constructor defaults or from Read.
        /// </summary>
        public class ContentNugget
        {
            private Enums.OverwriteMode overwrite;
            private Enums.OptionFilter optionFilter;
            private bool localOrParallelPrg;
            /// <summary>
            /// An empty string here is a real split (written as "@" in the table), so it still
            /// yields an id made of the region alone.
            /// </summary>
            private List<string> splits;
            private string contentRegion;
            /// <summary>
            /// Null means there is no ctr dimension. An empty array is different: the inner loop in
            /// PackageId then runs zero times, so no ids come out at all.
            /// </summary>
            private string[] ctrSplit;

            /// <summary>
            /// These defaults stay in place for any property the table never sets for this nugget.
            /// </summary>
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

                    // Example: region "EU" with splits ["", "X"] gives "EU" and "EUX"; adding ctr
                    // ["1","2"] gives "EU1", "EU2", "EUX1", "EUX2". With no splits, either branch
                    // returns an empty list.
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

            /// <summary>
            /// Nuggets come back in the order the dictionary yields them, and each name is matched
            /// case-sensitively, so "a" and "A" become two nuggets.
            /// </summary>
            public static List<ContentNugget> Read(BuildConfiguration configuration)
            {
                var keysForClass = configuration.ReadTable("ContentNugget");
                var nuggets = new Dictionary<string, ContentNugget>();

                // format is nuggetName_property=value
                // Hand-code for a few properties.
                foreach (string block in keysForClass)
                {
                    // Rewrite className_ to className and property=value to property and value.
                    string[] kv = block.Split(new char[] { '_', '=' });
                    // Splitting on both '_' and '=' means a name or value that itself holds '_' or
                    // '=' gives more than three parts, so the line is logged and dropped.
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
                                // TryParse ignores case and also accepts numeric strings. On
                                // failure it writes the enum's default value into the field, so
                                // Never is not kept.
                                if (!Enum.TryParse(kv[2], true, out nugget.overwrite))
                                {
                                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                }

                                break;
                            case "International":
                                // Each International line replaces the earlier list, and its items
                                // are not trimmed.
                                nugget.International = kv[2].Split(new char[] { ',' }).ToList();
                                break;
                            case "OptionFilter":
                                if (!Enum.TryParse(kv[2], true, out nugget.optionFilter))
                                {
                                    ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Ignoring PackageInfo line after read BuildConfiguration: " + block + ".", "#L#");
                                }

                                break;
                            case "LocalOrParallelPrg":
                                // The check is case-sensitive, so "yes" is logged and ignored,
                                // while "Yellow" counts as true.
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
                                // With no comma, a blank or whitespace-only value adds nothing.
                                // Note that Splits lines append, so repeated lines for the same
                                // nugget add up.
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
                                    // Items are trimmed but kept even when empty, so "A,,B" adds
                                    // an empty split between A and B, just as "@" would.
                                    foreach (string split in splits)
                                    {
                                        // Mind the null string
                                        if (split.Trim() != "@")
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
                                // Unlike the other enums, this parse is case-sensitive and throws
                                // for an unknown name, which ends Read instead of logging the
                                // line.
                                nugget.InstallationRegion = (Enums.RootDirectoryOption)Enum.Parse(typeof(Enums.RootDirectoryOption), kv[2].Trim());
                                break;
                            case "Ctr":
                                // The value is split on spaces, not commas, and empty pieces are
                                // dropped. A later Ctr line replaces the earlier array.
                                nugget.ctrSplit = kv[2].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                                break;
                            // Property names are matched case-sensitively, so any other spelling
                            // lands here.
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
