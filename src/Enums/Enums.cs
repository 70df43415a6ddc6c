/*
 * Declares named numeric codes for installer states, flows, regions, user options, help commands
 * and system test results, each member with an explicit value so its number does not depend on
 * where it sits in the list. Region and RegionTraits give every member a distinct power of two, so
 * members combine with bitwise OR into one value. UserOption packs a group number above its low
 * ten bits and an index within the group below them. SysTest gives a second name to six of its
 * values. The file holds no state and no logic, only names and their numbers.
 */
namespace Dormerio.Enums;

using System;

/// <summary>Apply type.</summary>
public enum ApplyType
{
    All = 0,
    Fixed = 1,
}

/// <summary>Bundle registration state.</summary>
public enum BundleRegistrationState
{
    FirstTime = 0,
    Update = 1,
}

/// <summary>Result of comparing the local standard path with the network path.</summary>
public enum CompareLocalstdNetmgrpath
{
    LocalIsGood = 0,
    Required = 1,
    Prepared = 2,
    Final = 3,
    NotInstalled = 4,
    Unknown = 5,
    Error = 6,
}

/// <summary>Conversion type.</summary>
public enum ConversionType
{
    PackageId = 0,
    FeatureId = 1,
    Whatever = 2,
}

/// <summary>Detection state of a bundle.</summary>
public enum DetectionState
{
    /// <summary>
    /// Absent is zero, so an unassigned DetectionState field or default(DetectionState) reads as
    /// Absent.
    /// </summary>
    Absent = 0,
    Newer = 1,
    NewerWithoutContent = 2,
    NewerWithDowngrade = 3,
    Downgrade = 4,
    Present = 5,
    Resume = 6,
}

/// <summary>Error codes.</summary>
public enum Error
{
    UserCancelled = 1223,
}

/// <summary>Feature declaration.</summary>
public enum FeatureDeclaration
{
    Amd_DestinationUuid = 0,
    Rpl_000 = 1,
}

/// <summary>Flow of the installation.</summary>
public enum FlowDescription
{
    None = 0,
    Repair = 1,
    Modify = 2,
    Resume = 3,
    Upgrade = 4,
    Uninstall = 5,
    UpgradeNew = 6,
    UpgradeKeep = 7,
    Layout = 8,
    SettingsSetup = 9,
}

/// <summary>Geographical class.</summary>
public enum GeoClass
{
    Nation = 16,
    Region = 14,
}

/// <summary>HTML help commands.</summary>
[Flags]
public enum HTMLHelpCommand : uint
{
    HH_DISPLAY_TOPIC = 0u,
    HH_DISPLAY_TOC = 1u,
    HH_DISPLAY_INDEX = 2u,
    HH_DISPLAY_SEARCH = 3u,
    HH_DISPLAY_TEXT_POPUP = 14u,
    HH_HELP_CONTEXT = 15u,
    HH_CLOSE_ALL = 18u,
}

/// <summary>Install type.</summary>
public enum InstallType
{
    Overwrite = 0,
    MissingFiles = 1,
    Uninstall = 2,
}

/// <summary>Installation state.</summary>
public enum InstallationState
{
    /// <summary>
    /// Initializing is zero, so a new InstallationState field starts as Initializing until
    /// something assigns it.
    /// </summary>
    Initializing = 0,
    Detecting = 1,
    Waiting = 2,
    Applying = 3,
    Applied = 4,
    Failed = 5,
}

/// <summary>Option filter.</summary>
public enum OptionFilter
{
    None = 0,
    Texture = 1,
}

/// <summary>Overwrite mode.</summary>
public enum OverwriteMode
{
    Default = 0,
    Always = 1,
    Never = 2,
}

/// <summary>Interaction with the plan model.</summary>
public enum PlanModelInteraction
{
    Add = 0,
    Remove = 1,
}

/// <summary>Installation regions.</summary>
[Flags]
public enum Region : short
{
    /// <summary>
    /// Each bit stands alone, so a set of regions is their sum. For example, Std | Prg is 2 + 32 =
    /// 34, and all nine regions together give 511, which fits in the short underlying type.
    /// </summary>
    Etc = 1,
    Std = 2,
    Aow = 4,
    Tex = 8,
    Mod = 16,
    Prg = 32,
    Pcc = 64,
    Lib = 128,
    Pea = 256,
}

/// <summary>Traits of a region.</summary>
[Flags]
public enum RegionTraits
{
    /// <summary>
    /// Traits combine the same way: AlwaysLocal | HasFeatures is 1 + 4 = 5, and testing for StdLike
    /// means checking bit value 2.
    /// </summary>
    AlwaysLocal = 1,
    StdLike = 2,
    HasFeatures = 4,
    HasLocationPrg = 8,
}

/// <summary>Root directory option.</summary>
public enum RootDirectoryOption
{
    Etc = 0,
    Prg = 1,
    Std = 2,
    Invalid = 3,
}

/// <summary>System geographical type.</summary>
public enum SysGeoType
{
    GeoIso2 = 4,
    GeoIso = 5,
}

/// <summary>System test result.</summary>
public enum SysTest
{
    TestUntest = 0,
    TestFailed = 1,
    TestUnclear = 2,
    SystemStop = 11,
    SystemWarning = 12,
    SystemGo = 13,

    // The names SysTestModel records: not run yet, another exit code and an exception, and the
    // three exit codes of the test program.
    NoYet = TestUntest,
    /// <summary>
    /// Each alias has the same number as its partner, so SysTest.Error == SysTest.TestFailed is
    /// true. ToString on a shared value may return either name.
    /// </summary>
    Error = TestFailed,
    Alt = TestUnclear,
    Throw = SystemStop,
    Cancel = SystemWarning,
    Pass = SystemGo,
}

/// <summary>Uninstall mode.</summary>
public enum Uninstall
{
    /// <summary>
    /// Unset is zero, so it is what a new Uninstall value holds before a mode is chosen.
    /// </summary>
    Unset = 0,
    All = 1,
    LocalOrParallelPrg = 2,
}

/// <summary>Upgrade option.</summary>
public enum UpgradeOption
{
    None = 0,
    NewInstallation = 1,
    DataCopy = 2,
    Upgrade = 3,
}

/// <summary>Usage type of a feature.</summary>
public enum UsageType
{
    Language = 0,
    Country = 1,
    GeneralFeature = 2,
    VendorFeature = 3,
    FormworkMevaFeature = 4,
    FormworkPeriFeature = 5,
}

/// <summary>User selectable options.</summary>
public enum UserOption
{
    /// <summary>
    /// The mask covers the low ten bits, 0 to 1023. ANDing an option with it gives the index within
    /// its group, and ANDing with its complement gives the group value.
    /// </summary>
    mask = 1023,
    /// <summary>
    /// Languages is group 1 (1 × 1024). Worked example: ln_eng is 1026, 1026 &amp; 1023 = 2 and
    /// 1026 &amp; ~1023 = 1024, which is Languages.
    /// </summary>
    Languages = 1024,
    ln_deu = 1025,
    ln_eng = 1026,
    ln_ita = 1027,
    ln_fra = 1028,
    ln_spa = 1029,
    ln_hol = 1030,
    ln_ung = 1031,
    ln_tch = 1032,
    ln_slk = 1033,
    ln_rus = 1034,
    ln_rum = 1035,
    ln_pol = 1036,
    ln_dan = 1037,
    ln_trk = 1038,
    ln_usa = 1039,
    ln_bul = 1040,
    ln_hrv = 1041,
    ln_grc = 1042,
    ln_ser = 1043,
    ln_mak = 1044,
    ln_prt = 1045,
    ln_ltu = 1046,
    ln_lva = 1047,
    ln_est = 1048,
    ln_ukr = 1049,
    ln_svn = 1050,
    ln_swe = 1051,
    ln_fin = 1052,
    ln_nor = 1053,
    ln_chn = 1054,
    ln_kor = 1055,
    ln_jpn = 1056,
    ln_vie = 1057,
    /// <summary>
    /// General is group 3 (3 × 1024 = 3072), so ProgramFiles 3073 has index 1 within it.
    /// </summary>
    General = 3072,
    ProgramFiles = 3073,
    HelpFiles = 3074,
    TextureFiles = 3075,
    Demos = 3076,
    Desktop = 3077,
    AutoCon = 3078,
    SmartCatalog = 3079,
    /// <summary>
    /// Vendor is group 5 (5 × 1024 = 5120). Its members run from index 1, Ancon, to index 25,
    /// CrBe2.
    /// </summary>
    Vendor = 5120,
    Ancon = 5121,
    Ancotech = 5122,
    Armaturis = 5123,
    Bartec = 5124,
    Bft = 5125,
    Coupler = 5126,
    Einbauteile = 5127,
    Erico = 5128,
    Filigran = 5129,
    Halfendeha = 5130,
    Halfenhbs = 5131,
    Hrc = 5132,
    Leitungskataster = 5133,
    Lindab = 5134,
    Peikko = 5135,
    Philipp = 5136,
    Reidbar = 5137,
    Rolltec = 5138,
    Sah = 5139,
    Schoeck = 5140,
    BarSplice = 5141,
    DaytonSuperior = 5142,
    Splice = 5143,
    CrBe1 = 5144,
    CrBe2 = 5145,
    /// <summary>
    /// Formwork is group 6 (6 × 1024 = 6144). For example, Peri3 is 6149, which gives index 6149
    /// &amp; 1023 = 5 within the group.
    /// </summary>
    Formwork = 6144,
    Meva1 = 6145,
    Meva2 = 6146,
    Peri1 = 6147,
    Peri2 = 6148,
    Peri3 = 6149,
}
