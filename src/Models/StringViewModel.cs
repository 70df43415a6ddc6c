/*
 * A bindable string item with content, tag, visibility and selection, whose effective selection is
 * layered. The layers, in order, are a one-time immobile value, then an upgrade value when the
 * current upgrade mode applies, then an explicit user or algorithm selection, then static
 * preselection lists keyed by usage type. Each instance adds itself to a static per-type registry
 * when constructed. SetCountryPreselected and SetAlwaysPreselection fill the preselection lists
 * from "Type.Tag" lines. The Select helpers turn stored (usage type, integer) pairs into tags and
 * set Selection on matching items, and the Filter helpers return those items. Deselecting an
 * automatically preselected item can ask the user for confirmation.
 */
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Properties;
using Dormerio.ViewModels;
using Microsoft.Tools.WindowsInstallerXml.UX;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Dormerio.Models
{
    [DebuggerDisplay("{DebuggerDisplay,nq} ")]
    public class StringViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// These codes act as the "unset" marker (0) for the selection, immobile and upgrade
        /// fields, which otherwise hold +1 for true and -1 for false. IsAtUpgrade uses 0, 1 and 2
        /// to report its mode.
        /// </summary>
        const int AtUpgradeNone = 0;
        const int AtUpgradeInstallShield = 1;
        const int AtUpgradeBundle = 2;

        /// <summary>
        /// Static and shared by all instances; SetCountryPreselected resets it to false and sets it
        /// from a matching line.
        /// </summary>
        public static bool SuppressAutomaticSelectionMessagebox { get; set; }
        /// <summary>
        /// Registry of every instance per usage type. Nothing in this class removes entries, so it
        /// grows with each construction.
        /// </summary>
        private static readonly Dictionary<UsageType, List<StringViewModel>> UsageTypeMembers = new Dictionary<UsageType, List<StringViewModel>>();
        private static readonly Dictionary<UsageType, List<string>> AutomaticSelection = new Dictionary<UsageType, List<string>>();
        private static readonly Dictionary<UsageType, List<string>> AlwaysSelection = new Dictionary<UsageType, List<string>>();
        private int selection;
        private bool canChangeSelection = true;
        private string content;
        private bool visible;
        private string tag;
        private int immobile;
        private int upgrade;
        private readonly string debugMode;
        private bool differentFromPrevious;

        /// <summary>
        /// Creates an empty list for every UsageType value up front, so the indexers used later
        /// never meet a missing key.
        /// </summary>
        static StringViewModel()
        {
            var items = Enum.GetValues(typeof(UsageType)).Cast<UsageType>();
            foreach (var item in items)
            {
                UsageTypeMembers.Add(item, new List<StringViewModel>());
                AutomaticSelection.Add(item, new List<string>());
                AlwaysSelection.Add(item, new List<string>());
            }
        }

        /// <summary>
        /// The instance is registered before its fields are set. The letters in debugChange ('u',
        /// 'S', 's', 'c', 'V', 'v') break into the debugger on the matching property access.
        /// </summary>
        public StringViewModel(UsageType ut, string debugChange = "")
        {
            UsageTypeMembers[ut].Add(this);
            content = string.Empty;
            Type = ut;
            selection = AtUpgradeNone;
            immobile = AtUpgradeNone;
            upgrade = AtUpgradeNone;
            visible = true;
            debugMode = debugChange;
            differentFromPrevious = false;
        }

        /// <summary>
        /// Set-only and settable once: a second set throws even with the same value. Once true,
        /// Selection is always true, CanChangeSelection is false and VisibilityEnabled is true;
        /// once false, Selection is always false.
        /// </summary>
        public bool Immobile
        {
            set
            {
                if (immobile != AtUpgradeNone)
                    throw new Exception($"Immobile already set: {immobile}");

                immobile = value ? 1 : -1;
            }
        }

        /// <summary>
        /// Settable once, like Immobile. The stored value only counts while IsAtUpgrade reports a
        /// bundle upgrade, or an InstallShield upgrade for Country and Language items.
        /// </summary>
        public bool UpgradeSelection
        {
            set
            {
                if (debugMode.IndexOf('u') >= 0)
                    Debugger.Break();

                if (upgrade != AtUpgradeNone)
                    throw new Exception($"Upgrade already set: {upgrade}");

                upgrade = value ? 1 : -1;
            }
        }

        public string Content
        {
            get => content;
            // Notifies only on an actual change, so assigning the same text raises no
            // PropertyChanged.
            set
            {
                if (content != value)
                {
                    content = value;
                    OnPropertyChanged(nameof(Content));
                }
            }
        }

        public string Tag
        {
            get => tag;
            set
            {
                if (tag != value)
                {
                    tag = value;
                    OnPropertyChanged(nameof(Tag));
                }
            }
        }

        public UsageType Type { get; }

        public bool Selection
        {
            get
            {
                if (debugMode.IndexOf('S') >= 0)
                    Debugger.Break();

                // The first set layer wins. For example, with immobile unset, upgrade -1 and a
                // bundle upgrade in progress, this returns false even if the user has stored
                // selection +1.
                if (immobile != AtUpgradeNone)
                    return immobile > 0;

                if (upgrade != AtUpgradeNone && (IsAtUpgrade == AtUpgradeBundle || (IsAtUpgrade == AtUpgradeInstallShield && (Type == UsageType.Country || Type == UsageType.Language))))
                    return upgrade > 0;

                if (selection != AtUpgradeNone)
                    return selection > 0;//result if user interaction or forced by algoritm

                // Preselection lists count only when the stored selection is still 0. The
                // automatic list applies only outside settings setup; the always list also applies
                // during setup when the item differs from the previous installation.
                if (AutomaticSelection[Type].Contains(Tag) && !ServiceProvider.RootViewModel.SettingsSetup)
                    return true;
                if (AlwaysSelection[Type].Contains(Tag) && (!ServiceProvider.RootViewModel.SettingsSetup || differentFromPrevious))
                    return true;

                return false;
            }
            set
            {
                // Compares with the computed value, not the field. Assigning the value that
                // preselection already yields does nothing and leaves the stored selection at 0,
                // so later list changes still affect the item.
                if (Selection != value)
                {
                    if (debugMode.IndexOf('s') >= 0)
                        Debugger.Break();

                    var proceed = true;
                    var root = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
                    if (root.Flow != null)
                    {
                        var simplification = root.GetSimplificationOfFlowForNewModifyRepair();
                        // The confirmation is shown only when a flow exists, the simplification is
                        // 'N', suppression is off, the tag is in the automatic list, and the item
                        // is being deselected. Selecting never prompts.
                        if (!SuppressAutomaticSelectionMessagebox && simplification == 'N' && AutomaticSelection[Type].Contains(Tag) && !value)
                        {
                            var services = ServiceProvider.DormerioServices;
                            // Fallback title parts are used when the services object is null.
                            var tag = services?.Configuration.Tag ?? "Generic";
                            var version = services?.Configuration.Version ?? "99";
                            var localization = ServiceProvider.Current.GetService<LocalizationViewModel>(ErrorAction.Exception);

                            //as we are on the message do not rely on  %UILanguage%, pass explicitly
                            if (MessageBox.Show(string.Format(Resources.CFDeselection, content, localization.DefaultCountryObject.Content), $"{tag} {version}", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.No)

                                proceed = false;
                        }
                    }

                    if (proceed)
                    {
                        // Storing ±1 makes the explicit-selection step of the getter take
                        // precedence over both preselection lists from now on.
                        selection = value ? 1 : -1;
                        OnPropertyChanged(nameof(Selection));
                    }
                }
            }
        }

        /// <summary>
        /// If country is already installed due to upgrade it can be de/selected but not changed anymore.
        /// </summary>
        public bool CanChangeSelection
        {
            get
            {
                // Uses the same upgrade condition as the Selection getter. While an item is
                // immobile or upgrade-determined it is locked; otherwise the stored flag decides.
                if (immobile != AtUpgradeNone || (upgrade != AtUpgradeNone && (IsAtUpgrade == AtUpgradeBundle || (IsAtUpgrade == AtUpgradeInstallShield && (Type == UsageType.Country || Type == UsageType.Language)))))
                    return false;

                return canChangeSelection;
            }
            set
            {
                // Because the comparison uses the computed value, a set while locked still stores
                // the flag and notifies; the flag takes effect once the lock no longer applies.
                if (CanChangeSelection != value)
                {
                    if (debugMode.IndexOf('c') >= 0)
                        Debugger.Break();

                    canChangeSelection = value;
                    OnPropertyChanged(nameof(CanChangeSelection));
                }
            }
        }

        public bool VisibilityEnabled
        {
            get
            {
                if (debugMode.IndexOf('V') >= 0)
                    Debugger.Break();

                // Immobile items always stay visible. Items differing from the previous
                // installation use the stored flag. During a bundle upgrade, visibility follows
                // Selection, so unselected items are hidden.
                if (immobile != AtUpgradeNone)
                    return true;

                if (differentFromPrevious)
                    return visible;

                if (IsAtUpgrade == AtUpgradeBundle)
                    return Selection;

                return visible;
            }
            set
            {
                // Compares with the computed value; during a bundle upgrade the stored flag may
                // change without changing what the getter returns.
                if (VisibilityEnabled != value)
                {
                    if (debugMode.IndexOf('v') >= 0)
                        Debugger.Break();

                    visible = value;
                    OnPropertyChanged(nameof(VisibilityEnabled));
                }
            }
        }

        public bool DifferentFromPrevious
        {
            get => differentFromPrevious;
            set => differentFromPrevious = value;
        }

        /// <summary>
        /// Evaluated again on each access. Upgrade or DataCopy mode gives 2 when the previous
        /// installation has a bundle id and 1 when it has none; any other mode gives 0.
        /// </summary>
        private int IsAtUpgrade
        {
            get
            {
                var rvm = ServiceProvider.Current.GetService<RootViewModel>(ErrorAction.Exception);
                var atUpgrade = (rvm.UpgradeViewRadio == UpgradeOption.Upgrade || rvm.UpgradeViewRadio == UpgradeOption.DataCopy);
                if (atUpgrade)
                {
                    var pvm = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);
                    return string.IsNullOrEmpty(pvm.BundleId) ? AtUpgradeInstallShield : AtUpgradeBundle;
                }
                return AtUpgradeNone;
            }
        }

        private string DebuggerDisplay
        {
            get
            {
                var result = $"Sel:{(Selection ? 'Y' : 'n')}";
                result += $" Vis:{(VisibilityEnabled ? 'Y' : 'n')}";
                // A three-character tag is shown before the content. A tag equal to the content,
                // ignoring case, is shown only once.
                if (Tag.Length == 3)
                    result += $" T:{Tag} C:{Content}";
                else if (string.Compare(Tag, Content, StringComparison.OrdinalIgnoreCase) == 0)
                    result += $" ┬┤CT:{Content}";
                else
                    result += $" C:{Content} T:{Tag}";
                return result;
            }
        }

        /// <summary>
        /// Clears only the automatic lists, for all usage types, and resets suppression before
        /// reading. Each line is split on '.'. For "Country.ABC", "ABC" goes into the Country list;
        /// "StringViewModel.SuppressAutomaticSelectionMessagebox" turns suppression on; any other
        /// line throws.
        /// </summary>
        public static void SetCountryPreselected(string[] lines)
        {
            //empty all lists/disables automatic selection
            var items = Enum.GetValues(typeof(UsageType)).Cast<UsageType>();
            foreach (var item in items)
                AutomaticSelection[item].Clear();

            SuppressAutomaticSelectionMessagebox = false;

            foreach (var line in lines)
            {
                var components = line.Split('.');
                if (Enum.TryParse(components[0], out UsageType ut))
                    AutomaticSelection[ut].Add(components[1]);
                else if (components[0] == nameof(StringViewModel) && components[1] == nameof(SuppressAutomaticSelectionMessagebox))
                    SuppressAutomaticSelectionMessagebox = true;
                else
                    throw new Exception("Unidentified line:" + line);
            }
        }

        /// <summary>
        /// Uses the same "Type.Tag" format as SetCountryPreselected, but lines whose first part is
        /// not a UsageType name are skipped silently instead of throwing.
        /// </summary>
        public static void SetAlwaysPreselection(IEnumerable<string> lines)
        {
            //empty all lists/disables automatic selection
            var items = Enum.GetValues(typeof(UsageType)).Cast<UsageType>();
            foreach (var item in items)
                AlwaysSelection[item].Clear();

            foreach (var line in lines)
            {
                var components = line.Split('.');
                if (Enum.TryParse(components[0], out UsageType ut))
                    AlwaysSelection[ut].Add(components[1]);
            }
        }

        /// <summary>
        /// Returns the live registry list itself, so callers see later registrations and any change
        /// they make affects the registry.
        /// </summary>
        public static List<StringViewModel> GetAllOfSpecificUsageType(UsageType ut)
        {
            return UsageTypeMembers[ut];
        }

        //Previous
        /// <summary>
        /// Set those provided in <paramref name="data"/> to true
        /// </summary>
        /// <param name="input"></param>
        /// <param name="data"></param>
        public static void SelectCountries(IEnumerable<StringViewModel> input, List<Tuple<UsageType, int>> data)
        {
            // Integer codes are turned into three-letter strings and upper-cased, then matched
            // against Tag with the set's default case-sensitive comparer. Items are only ever
            // selected here, so no confirmation prompt can appear.
            var countries = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.Country)
                    countries.Add(LocalizationViewModel.String3FromInt((int)item.Item2).ToUpper());

            foreach (var country in input)
                if (countries.Contains(country.Tag))
                    country.Selection = true;
        }

        /// <summary>
        /// Return only those countries in <paramref name="data"/> if they are also defined in the <paramref name="items"/> array
        /// </summary>
        /// <param name="items"></param>
        /// <param name="data"></param>
        public static IEnumerable<StringViewModel> FilterNonInstalledCountries(IEnumerable<StringViewModel> items, List<Tuple<UsageType, int>> data)
        {
            // An iterator: building the set and filtering happen only when the result is
            // enumerated, and again on each enumeration.
            var countries = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.Country)
                    countries.Add(LocalizationViewModel.String3FromInt((int)item.Item2).ToUpper());

            foreach (var item in items)
                if (countries.Contains(item.Tag))
                    yield return item;
        }

        /// <summary>
        /// Set those provided in <paramref name="data"/> to reenable later on in window constructor
        /// </summary>
        /// <param name="input"></param>
        /// <param name="data"></param>
        public static void SelectLanguages(IEnumerable<StringViewModel> input, List<Tuple<UsageType, int>> data)
        {
            var dbLanguages = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.Language)
                    dbLanguages.Add(LocalizationViewModel.String3FromInt((int)item.Item2).ToUpper());

            foreach (var item in input)
                if (dbLanguages.Contains(item.Tag))
                    item.Selection = true;
        }

        /// <summary>
        /// Return only those languages in <paramref name="data"/> if they are also defined in the <paramref name="items"/> array
        /// </summary>
        /// <param name="items"></param>
        /// <param name="data"></param>
        public static IEnumerable<StringViewModel> FilterNonInstalledLanguages(IEnumerable<StringViewModel> items, List<Tuple<UsageType, int>> data)
        {
            var languages = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.Language)
                    languages.Add(LocalizationViewModel.String3FromInt((int)item.Item2).ToUpper());

            foreach (var item in items)
                if (languages.Contains(item.Tag))
                    yield return item;
        }

        /// <summary>
        /// Set those provided in <paramref name="data"/> to reenable later on <see cref="Views.WindowSetup"/> constructor
        /// </summary>
        /// <param name="input"></param>
        /// <param name="data"></param>
        public static void SelectGenerals(IEnumerable<StringViewModel> input, List<Tuple<UsageType, int>> data)
        {
            // The stored integer is compared with the numeric value of each General heading item,
            // and the item's name becomes the tag to match.
            var general = new HashSet<string>();

            var vendorItems = FeatureViewModel.GetItemsFromHeading(UserOption.General);
            foreach (var vendor in vendorItems)
                foreach (var item in data)
                    if (item.Item1 == UsageType.GeneralFeature)
                        if (item.Item2 == (int)vendor) //They are apart of 1 Enum
                            general.Add(vendor.ToString());

            foreach (var item in input)
                if (general.Contains(item.Tag))
                    item.Selection = true;
        }

        /// <summary>
        /// Return only those languages in <paramref name="data"/> if they are also defined in the <paramref name="items"/> array
        /// </summary>
        /// <param name="items"></param>
        /// <param name="data"></param>
        public static IEnumerable<StringViewModel> FilterNonInstalledGeneral(IEnumerable<StringViewModel> items, List<Tuple<UsageType, int>> data)
        {
            var general = new HashSet<string>();

            var vendorItems = FeatureViewModel.GetItemsFromHeading(UserOption.General);
            foreach (var vendor in vendorItems)
                foreach (var item in data)
                    if (item.Item1 == UsageType.GeneralFeature)
                        if (item.Item2 == (int)vendor) //They are apart of 1 Enum
                            general.Add(vendor.ToString());

            foreach (var item in items)
                if (general.Contains(item.Tag))
                    yield return item;
        }

        /// <summary>
        /// Set those provided in <paramref name="data"/> to reenable later on <see cref="VendorFeatureView"/> MakeChecksVisible()
        /// </summary>
        /// <param name="input"></param>
        /// <param name="data"></param>
        public static void SelectVendors(IEnumerable<StringViewModel> input, List<Tuple<UsageType, int>> data)
        {
            // Maps each Vendor heading value to its name. A VendorFeature code with no entry makes
            // the indexer below throw KeyNotFoundException, and two heading items with the same
            // value make Add throw.
            var vendors = new Dictionary<int, string>();

            var vendorItems = FeatureViewModel.GetItemsFromHeading(UserOption.Vendor);
            foreach (var vendor in vendorItems)
                vendors.Add((int)vendor, vendor.ToString());

            var selected = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.VendorFeature)
                    selected.Add(vendors[item.Item2]);

            foreach (var item in input)
                if (selected.Contains(item.Tag))
                    item.Selection = true;
        }

        /// <summary>
        /// Set those provided in <paramref name="data"/> to reenable later on <see cref="FormworkMevaFeatureView"/> MakeChecksVisible()
        /// </summary>
        /// <param name="input"></param>
        /// <param name="data"></param>
        public static void SelectFormworks(IEnumerable<StringViewModel> input, List<Tuple<UsageType, int>> data)
        {
            // Same mapping as SelectVendors, but over the Formwork heading and FormworkMevaFeature
            // entries.
            var vendors = new Dictionary<int, string>();

            var vendorItems = FeatureViewModel.GetItemsFromHeading(UserOption.Formwork);
            foreach (var vendor in vendorItems)
                vendors.Add((int)vendor, vendor.ToString());

            var selected = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.FormworkMevaFeature)
                    selected.Add(vendors[item.Item2]);

            foreach (var item in input)
                if (selected.Contains(item.Tag))
                    item.Selection = true;
        }

        /// <summary>
        /// Return only those vendors or textures in <paramref name="data"/> if they are also defined in the <paramref name="items"/> array
        /// </summary>
        /// <param name="items"></param>
        /// <param name="data"></param>
        public static IEnumerable<StringViewModel> FilterVendors(IEnumerable<StringViewModel> items, List<Tuple<UsageType, int>> data)
        {
            // Unlike the other Filter methods, this one builds its result at call time rather than
            // lazily. Unknown VendorFeature codes throw in the same way as in SelectVendors.
            var vendors = new Dictionary<int, string>();

            var vendorItems = FeatureViewModel.GetItemsFromHeading(UserOption.Vendor);
            foreach (var vendor in vendorItems)
                vendors.Add((int)vendor, vendor.ToString());

            var handle = new HashSet<string>(data.Count);
            foreach (var item in data)
                if (item.Item1 == UsageType.VendorFeature)
                    handle.Add(vendors[item.Item2]);

            var result = new List<StringViewModel>();
            foreach (var item in items)
                if (handle.Contains(item.Tag))
                    result.Add(item);
            return result;
        }
    }
}
