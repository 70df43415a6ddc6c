/*
 * Holds one installation plan: a case-insensitive set of tokens per feature section, a country and
 * replacement token, MSI paths, and settings used by the split runs and updates. Data enters
 * through property setters and through DefineFeature or ApplyUiItem, which parse space-separated
 * tokens into the sets. Merge then folds other plans into this one, throwing when both sides set
 * the same scalar and taking the union of the sets. Match answers, for one content item, whether
 * the country filter and the item's section set let it in. Clear assigns the sentinel values that
 * the Merge helpers read as unset, so a new or cleared instance merges without conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Nini.Config;
using System.Resources;
using Dormerio.Contracts;
using Dormerio.Enums;

namespace Dormerio.Models
{
    public class PlanModel
    {
        public PlanModel()
        {
            // Calling Clear here means no set property is ever null and every scalar it covers
            // starts at its unset sentinel, so Merge and MatchStandard work on a fresh instance.
            Clear();
        }

        #region contents of plan.ini file

        /// <summary>
        /// ApplyUiItem has no key for this set, so it is filled through Merge or by adding to the
        /// set that the getter returns.
        /// </summary>
        public HashSet<string> Overwrite { get; private set; }
        public HashSet<string> Bft { get; private set; }
        public HashSet<string> Com { get; private set; }
        /// <summary>
        /// MatchStandard compares this to the upper-cased country argument with ordinal equality,
        /// so a lower-case value never matches by equality. An empty string means unset for Merge.
        /// </summary>
        public string Country { get; set; }
        /// <summary>
        /// The public setter lets a caller swap in a set with a different comparer, which changes
        /// how the country test in MatchStandard and the Remove calls in ApplyUiItem behave.
        /// </summary>
        public HashSet<string> Ctr { get; set; }
        public HashSet<string> Ext { get; private set; }
        public HashSet<string> Hlp { get; private set; }
        public HashSet<string> Hot { get; private set; }
        public HashSet<string> Ibd { get; private set; }
        public HashSet<string> Lng { get; private set; }
        public HashSet<string> Mod { get; private set; }
        public HashSet<string> New { get; private set; }
        public HashSet<string> Prq { get; private set; }
        public HashSet<string> Pcc { get; private set; }
        public HashSet<string> Prg { get; private set; }
        public HashSet<string> Reg { get; private set; }
        /// <summary>
        /// A single token, not a set. ApplyUiItem stores the first element of the incoming set, and
        /// MatchStandard matches it only when it equals the upper-cased item name.
        /// </summary>
        public string Rpl { get; set; }
        public HashSet<string> Amd { get; private set; }
        public HashSet<string> Nfp { get; private set; }
        public HashSet<string> PrqExclude { get; private set; }
        public HashSet<string> ContentPresentForVersionVm { get; private set; }
        public HashSet<string> ContentIgnoreForPathVm { get; private set; }
        #endregion

        #region Parameters from command-line

        public int OverwriteMode { get; set; }
        /// <summary>
        /// LaunchAction.Unknown is the unset value, and Merge throws if both sides hold any other
        /// action.
        /// </summary>
        public LaunchAction InsRepMod { get; set; }
        public string PathEtcMsi { get; set; }
        public string PathStdMsi { get; set; }
        public string PathAowMsi { get; set; }
        public string PathModMsi { get; set; }
        public string PathNetMsi { get; set; }
        public string PathForContentOfNetManagerXml { get; set; }
        public string PathItsAllNew { get; set; }
        public string PathPrgMsi { get; set; }

        #endregion

        #region split for ian

        public string IanType { get; set; }
        /// <summary>
        /// Clear sets this to -1. MergeInt treats negatives as unset and treats only values above
        /// zero as conflicting.
        /// </summary>
        public int IanTypeUgrCopy { get; set; }
        public string IanIncludeSetupSchedTasks { get; set; }
        /// <summary>
        /// Null means unset. MergeDictionary throws when both sides are non-null, even if both
        /// dictionaries are empty.
        /// </summary>
        public Dictionary<string, string> IanPreviousDormerio { get; set; }
        public string IanPreparingNetId { get; set; }
        public int IanPreparingBeta { get; set; }
        #endregion

        #region split for cleaner

        public Uninstall Uninstall { get; set; }

        #endregion

        #region for update

        public string BundlePreviousDormerio { get; set; }
        public string BundleForUpdate { get; set; }

        #endregion

        #region helpers

        /// <summary>
        /// The result uses the default case-sensitive comparer, so "A b a" gives {"A","b","a"}.
        /// When those items are added to a case-insensitive section set such as Com, only "A" and
        /// "b" remain.
        /// </summary>
        public static HashSet<string> HashSplitString(string content)
        {
            var splitString = SplitString(content);
            HashSet<string> set = new HashSet<string>(splitString);
            return set;
        }

        /// <summary>
        /// Only the space character separates tokens, so tabs or newlines stay inside a token.
        /// RemoveEmptyEntries drops the empties from runs of spaces: "  a  b " gives ["a","b"], and
        /// input of only spaces gives an empty array.
        /// </summary>
        public static string[] SplitString(string content)
        {
            return content.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Serializes the whole model, including every set and path, with Json.NET indented
        /// formatting. It then logs the text at Verbose level after descr and a colon, so
        /// Dump("merged") logs "merged:{...}".
        /// </summary>
        public void Dump(string descr)
        {
            var hc = ServiceProvider.ILoggingService;
            string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            hc.Log(LogLevel.Verbose, descr + ":" + json, "#L#");
        }

        /// <summary>
        /// Routes each key to its set by exact, case-sensitive name and adds or removes that key's
        /// items depending on ar. Keys without a case, such as "Prq", "Overwrite" or a lower-case
        /// "com", are skipped silently. Because the target sets ignore case, removing "abc" also
        /// removes a stored "ABC".
        /// </summary>
        public void ApplyUiItem(PlanModelInteraction ar, Dictionary<string, HashSet<string>> featureSet)
        {
            foreach (string key in featureSet.Keys)
            {
                switch (key)
                {
                    case "Com":
                        ApplySourceToDestination(ar, this.Com, featureSet[key]);
                        break;

                    case "Bft":
                        ApplySourceToDestination(ar, this.Bft, featureSet[key]);
                        break;

                    case "Ctr":
                        ApplySourceToDestination(ar, this.Ctr, featureSet[key]);
                        break;

                    case "Ext":
                        ApplySourceToDestination(ar, this.Ext, featureSet[key]);
                        break;

                    case "Hlp":
                        ApplySourceToDestination(ar, this.Hlp, featureSet[key]);
                        break;

                    case "Hot":
                        ApplySourceToDestination(ar, this.Hot, featureSet[key]);
                        break;

                    case "Ibd":
                        ApplySourceToDestination(ar, this.Ibd, featureSet[key]);
                        break;

                    case "Lng":
                        ApplySourceToDestination(ar, this.Lng, featureSet[key]);
                        break;

                    case "Mod":
                        ApplySourceToDestination(ar, this.Mod, featureSet[key]);
                        break;
                    case "New":
                        ApplySourceToDestination(ar, this.New, featureSet[key]);
                        break;

                    case "Prg":
                        ApplySourceToDestination(ar, this.Prg, featureSet[key]);
                        break;
                    case "Pcc":
                        ApplySourceToDestination(ar, this.Pcc, featureSet[key]);
                        break;

                    case "Reg":
                        ApplySourceToDestination(ar, this.Reg, featureSet[key]);
                        break;

                    case "Amd":
                        ApplySourceToDestination(ar, this.Amd, featureSet[key]);
                        break;

                    case "Nfp":
                        ApplySourceToDestination(ar, this.Nfp, featureSet[key]);
                        break;

                    case "PrqExclude":
                        ApplySourceToDestination(ar, this.PrqExclude, featureSet[key]);
                        break;

                    case "Rpl":
                        // This branch ignores ar, so Remove also overwrites Rpl. It takes
                        // whichever element the set enumerates first, and an empty set makes First
                        // throw InvalidOperationException.
                        this.Rpl = featureSet[key].First();
                        break;
                }
            }
        }

        /// <summary>
        /// Strings become empty, the Ian ints -1, the dictionary null, and the enums Unset or
        /// Unknown. These are exactly the values the Merge helpers treat as unset. Every set is
        /// replaced by a new instance, so a reference taken earlier from a getter still holds the
        /// old contents.
        /// </summary>
        public void Clear()
        {
            Country = string.Empty;
            // Overwrite uses the default case-sensitive comparer, while every other set below
            // ignores case.
            Overwrite = new HashSet<string>();
            // OrdinalIgnoreCase makes Contains in MatchStandard and Remove in ApplyUiItem ignore
            // case: a Com holding "Foo" matches an item "FOO".
            Com = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Bft = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Ctr = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Ext = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Hlp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Hot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Ibd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Lng = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Mod = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            New = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Prq = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Prg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Pcc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Reg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Amd = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Nfp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            PrqExclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ContentPresentForVersionVm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ContentIgnoreForPathVm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Rpl = string.Empty;
            IanIncludeSetupSchedTasks = string.Empty;
            BundleForUpdate = string.Empty;
            BundlePreviousDormerio = string.Empty;
            Uninstall = Uninstall.Unset;
            PathEtcMsi = string.Empty;
            PathStdMsi = string.Empty;
            PathAowMsi = string.Empty;
            PathModMsi = string.Empty;
            PathNetMsi = string.Empty;
            PathItsAllNew = string.Empty;
            PathPrgMsi = string.Empty;
            PathForContentOfNetManagerXml = string.Empty;
            IanType = string.Empty;
            IanTypeUgrCopy = -1;
            IanPreviousDormerio = null;
            IanPreparingNetId = string.Empty;
            IanPreparingBeta = -1;
            InsRepMod = LaunchAction.Unknown;
        }

        /// <summary>
        /// Wraps the space-separated subItems in a one-key dictionary and adds them. For example,
        /// DefineFeature("Lng", "de en de") adds "de" and "en" to Lng. An item name ApplyUiItem
        /// does not know changes nothing, and "Rpl" sets Rpl to one of the tokens.
        /// </summary>
        public void DefineFeature(string item, string subItems)
        {
            var w = new Dictionary<string, HashSet<string>>() { { item, PlanModel.HashSplitString(subItems) } };
            ApplyUiItem(PlanModelInteraction.Add, w);
        }
        #endregion

        #region merge of plan.ini contents

        /// <summary>
        /// An empty string is unset: ("DE", "") gives "DE", ("", "AT") gives "AT", and ("DE", "AT")
        /// throws. A null value does not equal string.Empty, so it counts as set and wins over an
        /// empty current.
        /// </summary>
        private static string MergeString(string current, string value, string name)
        {
            if (current != string.Empty && value != string.Empty)
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value == string.Empty ? current : value);
        }

        /// <summary>
        /// Null is unset, and an empty dictionary counts as set.
        /// </summary>
        private static Dictionary<string, string> MergeDictionary(Dictionary<string, string> current, Dictionary<string, string> value, string name)
        {
            if (current != null && value != null)
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value == null ? current : value);
        }

        /// <summary>
        /// Throws only if both values are above zero. Any non-negative value replaces current: (5,
        /// -1) gives 5, (-1, 5) gives 5, and (5, 0) gives 0 without a conflict.
        /// </summary>
        private static int MergeInt(int current, int value, string name)
        {
            if (current > 0 && value > 0)
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value < 0 ? current : value);
        }

        /// <summary>
        /// Unknown is unset, and any other pair of actions is a conflict.
        /// </summary>
        private static LaunchAction mergeLaunchAction(LaunchAction current, LaunchAction value, string name)
        {
            if (current != LaunchAction.Unknown && value != LaunchAction.Unknown)
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value == LaunchAction.Unknown) ? current : value;
        }

        /// <summary>
        /// Unset is the only value that yields to the other side.
        /// </summary>
        private static Uninstall MergeUninstall(Uninstall current, Uninstall value, string name)
        {
            if (current != Uninstall.Unset && value != Uninstall.Unset)
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value == Uninstall.Unset) ? current : value;
        }

        /// <summary>
        /// The null character is unset.
        /// </summary>
        private static char MergeChar(char current, char value, string name)
        {
            if (current != '\0' && value != '\0')
            {
                throw new Exception("Merge conflict at " + name + ".");
            }
            return (value == '\0') ? current : value;
        }

        /// <summary>
        /// Each scalar keeps whichever side is set, throwing on conflict, and then every set takes
        /// the union of both sides. Scalars are merged in order before any set, so an exception
        /// leaves the fields before the failing one already changed on this instance and no set
        /// touched. The argument is only read.
        /// </summary>
        public void Merge(PlanModel that)
        {
            Uninstall = MergeUninstall(this.Uninstall, that.Uninstall, nameof(Uninstall));
            InsRepMod = mergeLaunchAction(this.InsRepMod, that.InsRepMod, nameof(InsRepMod));
            IanType = MergeString(this.IanType, that.IanType, nameof(IanType));
            IanPreparingNetId = MergeString(this.IanPreparingNetId, that.IanPreparingNetId, nameof(IanPreparingNetId));
            IanTypeUgrCopy = MergeInt(this.IanTypeUgrCopy, that.IanTypeUgrCopy, nameof(IanTypeUgrCopy));
            IanPreparingBeta = MergeInt(this.IanPreparingBeta, that.IanPreparingBeta, nameof(IanPreparingBeta));
            IanPreviousDormerio = MergeDictionary(this.IanPreviousDormerio, that.IanPreviousDormerio, nameof(IanPreviousDormerio));
            PathEtcMsi = MergeString(this.PathEtcMsi, that.PathEtcMsi, nameof(PathEtcMsi));
            PathStdMsi = MergeString(this.PathStdMsi, that.PathStdMsi, nameof(PathStdMsi));
            PathAowMsi = MergeString(this.PathAowMsi, that.PathAowMsi, nameof(PathAowMsi));
            PathModMsi = MergeString(this.PathModMsi, that.PathModMsi, nameof(PathModMsi));
            PathNetMsi = MergeString(this.PathNetMsi, that.PathNetMsi, nameof(PathNetMsi));
            PathItsAllNew = MergeString(this.PathItsAllNew, that.PathItsAllNew, nameof(PathItsAllNew));
            PathPrgMsi = MergeString(this.PathPrgMsi, that.PathPrgMsi, nameof(PathPrgMsi));
            PathForContentOfNetManagerXml = MergeString(this.PathForContentOfNetManagerXml, that.PathForContentOfNetManagerXml, nameof(PathForContentOfNetManagerXml));
            Country = MergeString(this.Country, that.Country, nameof(Country));
            Rpl = MergeString(this.Rpl, that.Rpl, nameof(Rpl));
            IanIncludeSetupSchedTasks = MergeString(this.IanIncludeSetupSchedTasks, that.IanIncludeSetupSchedTasks, nameof(IanIncludeSetupSchedTasks));
            BundlePreviousDormerio = MergeString(this.BundlePreviousDormerio, that.BundlePreviousDormerio, nameof(BundlePreviousDormerio));
            BundleForUpdate = MergeString(this.BundleForUpdate, that.BundleForUpdate, nameof(BundleForUpdate));
            // This instance's comparer decides what counts as a duplicate, so merging "abc" into
            // an Amd that holds "ABC" adds nothing.
            foreach (string item in that.Amd)
            {
                this.Amd.Add(item);
            }
            foreach (string item in that.Bft)
            {
                this.Bft.Add(item);
            }
            foreach (string item in that.Com)
            {
                this.Com.Add(item);
            }
            foreach (string item in that.ContentIgnoreForPathVm)
            {
                this.ContentIgnoreForPathVm.Add(item);
            }
            foreach (string item in that.ContentPresentForVersionVm)
            {
                this.ContentPresentForVersionVm.Add(item);
            }
            foreach (string item in that.Ctr)
            {
                this.Ctr.Add(item);
            }
            foreach (string item in that.Ext)
            {
                this.Ext.Add(item);
            }
            foreach (string item in that.Hlp)
            {
                this.Hlp.Add(item);
            }
            foreach (string item in that.Hot)
            {
                this.Hot.Add(item);
            }
            foreach (string item in that.Ibd)
            {
                this.Ibd.Add(item);
            }
            foreach (string item in that.Lng)
            {
                this.Lng.Add(item);
            }
            foreach (string item in that.Mod)
            {
                this.Mod.Add(item);
            }
            foreach (string item in that.New)
            {
                this.New.Add(item);
            }
            foreach (string item in that.Nfp)
            {
                this.Nfp.Add(item);
            }
            // Overwrite compares case-sensitively, so "Abc" and "abc" both stay after the union.
            foreach (string item in that.Overwrite)
            {
                this.Overwrite.Add(item);
            }
            foreach (string item in that.Pcc)
            {
                this.Pcc.Add(item);
            }
            foreach (string item in that.Prg)
            {
                this.Prg.Add(item);
            }
            foreach (string item in that.Prq)
            {
                this.Prq.Add(item);
            }
            foreach (string item in that.PrqExclude)
            {
                this.PrqExclude.Add(item);
            }
            foreach (string item in that.Reg)
            {
                this.Reg.Add(item);
            }
        }
        #endregion

        #region content evaluation
        /// <summary>
        /// For content region "tex", compared case-sensitively, an item applies only if Mod
        /// contains "Texturen" in any case and MatchStandard also passes. The &amp;&amp;
        /// short-circuits, so MatchStandard is skipped when "Texturen" is absent. Every other
        /// region goes straight to MatchStandard.
        /// </summary>
        public bool Match(string contentRegion, string ctr, string section, string ture)
        {
            return contentRegion == "tex"
                    ? Mod.Contains("Texturen") && MatchStandard(ctr, section, ture)
                    : MatchStandard(ctr, section, ture);
        }

        /// <summary>
        /// Applies the country filter first, then picks the set named by section in any case and
        /// looks up ture there. Set lookups ignore case through the comparers, while the Rpl test
        /// uses the upper-cased ture.
        /// </summary>
        private bool MatchStandard(string ctr, string section, string ture)
        {
            string ctrUpper = ctr.ToUpper();
            string sectionUpper = section.ToUpper();
            string tureUpper = ture.ToUpper();

            // An item with a country passes only if it equals Country exactly or is in Ctr, and an
            // empty ctr skips the filter. For example, Country "DE", ctr "at" and an empty Ctr
            // give "AT" matching neither, so the result is false. With Ctr {"at"}, the
            // case-insensitive set matches and evaluation goes on.
            if (this.Country != ctrUpper && !this.Ctr.Contains(ctrUpper) && !String.IsNullOrEmpty(ctr))
            {
                return false;
            }
            else if (sectionUpper == "AMD")
            {
                return this.Amd.Contains(ture);
            }
            else if (sectionUpper == "BFT")
            {
                // BFT items never match, whatever Bft holds.
                return false;
            }
            else if (sectionUpper == "COM")
            {
                return this.Com.Contains(ture);
            }
            else if (sectionUpper == "CTR")
            {
                // A CTR item matches once it has passed the country filter, and ture is not looked
                // at.
                return true;
            }
            else if (sectionUpper == "EXT")
            {
                return this.Ext.Contains(ture);
            }
            else if (sectionUpper == "HLP")
            {
                return this.Hlp.Contains(ture);
            }
            else if (sectionUpper == "HOT")
            {
                return this.Hot.Contains(ture);
            }
            else if (sectionUpper == "IBD")
            {
                return this.Ibd.Contains(ture);
            }
            else if (sectionUpper == "LNG")
            {
                return this.Lng.Contains(ture);
            }
            else if (sectionUpper == "MOD")
            {
                return this.Mod.Contains(ture);
            }
            else if (sectionUpper == "NEW")
            {
                return this.New.Contains(ture);
            }
            else if (sectionUpper == "PCC")
            {
                return this.Pcc.Contains(ture);
            }
            else if (sectionUpper == "PRG")
            {
                return this.Prg.Contains(ture);
            }
            else if (sectionUpper == "RPL")
            {
                // This is ordinal equality against the upper-cased name, so an Rpl stored as "abc"
                // never matches.
                return this.Rpl == tureUpper;
            }
            else if (sectionUpper == "REG")
            {
                return this.Reg.Contains(ture);
            }
            else
            {
                // Sections without a branch, such as PRQ, NFP or PRQEXCLUDE, never match.
                return false;
            }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Items flow from the third argument into the second: Add copies each element of
        /// destination into source, and Remove deletes each one from source. ToList takes a
        /// snapshot first, so the loop never enumerates a set that is being changed, even when both
        /// arguments are the same set. Any other ar value changes nothing.
        /// </summary>
        private void ApplySourceToDestination(PlanModelInteraction ar, HashSet<string> source, HashSet<string> destination)
        {
            switch (ar)
            {
                case PlanModelInteraction.Add:
                    destination.ToList().ForEach(i => source.Add(i));
                    break;

                case PlanModelInteraction.Remove:
                    destination.ToList().ForEach(i => source.Remove(i));
                    break;
            }
        }

        #endregion
    }

}
