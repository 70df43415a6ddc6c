namespace GlobalIncludes__ObvoNia_UtilityLanguage 
    {
    /// <summary>
    /// Four parallel tables for languages, 33 entries each. Index i of Format_3Letter,
    /// Format_2Letter, Format_Lcid and Format_LcidForDisplay describe the same language, so any
    /// change must be made in all four at the same position.
    /// </summary>
    public class Languages
        {
        /// <summary>
        /// Identity marker. It returns its argument unchanged.
        /// </summary>
        private static string _T(string x) => x;

        /// <summary>
        /// Format for format3Letter
        /// </summary>
        public static string[] Format_3Letter
            {
            get
                {
                // There is no placeholder entry at index 0, unlike Countries. A language index and
                // a country index therefore cannot be used in place of each other.
                return new string[]
                    {
                    _T("deu"), _T("eng"), _T("ita"), _T("fra"), _T("spa"), _T("hol"), _T("ung"), _T("tch"), _T("slk"), _T("rus"), _T("rum"), _T("pol"), _T("dan"), _T("trk"), _T("usa"), _T("bul"), _T("hrv"), _T("grc"), _T("ser"), _T("mak"), _T("prt"), _T("ltu"), _T("lva"), _T("est"), _T("ukr"), _T("svn"), _T("swe"), _T("fin"), _T("nor"), _T("chn"), _T("kor"), _T("jpn"), _T("vie")
                    };
                }
            } // Format_3Letter

        /// <summary>
        /// Format for format2Letter
        /// </summary>
        public static string[] Format_2Letter
            {
            get
                {
                // These are not all ISO 639-1 codes. "us" at index 14 and "kr" at index 30 are
                // values the tables depend on, and index 14 pairs with "usa" and LCID 1033.
                return new string[]
                    {
                    _T("de"), _T("en"), _T("it"), _T("fr"), _T("es"), _T("nl"), _T("hu"), _T("cs"), _T("sk"), _T("ru"), _T("ro"), _T("pl"), _T("da"), _T("tr"), _T("us"), _T("bg"), _T("hr"), _T("el"), _T("sr"), _T("mk"), _T("pt"), _T("lt"), _T("lv"), _T("et"), _T("uk"), _T("sl"), _T("sv"), _T("fi"), _T("no"), _T("zh"), _T("kr"), _T("ja"), _T("vi")
                    };
                }
            } // Format_2Letter


        /// <summary>
        /// The Locale identifier (LCID) is a 32-bit value that uniquely defines a locale
        /// </summary>
        public static int[] Format_Lcid
            {
            // Each get returns a fresh array. Position i matches position i of the code tables,
            // for example index 0 "deu" pairs with 1031.
            get
                {
                // see https://docs.microsoft.com/de-de/openspecs/office_standards/ms-oe376/6c085406-a698-4e12-9d4d-c3b0ee3dbc4a/
                return new int[]
                    {
                    // Deutsch 1031, Englisch 2057, Italienisch 1040, Französisch 1036, Spanisch 1034, Holländisch 1043, Ungarisch 1038, Tschechisch 1029, Slowakisch 1051, Russisch 1049, Rumänisch 1048, polnisch 1045, dänisch Dänisch 1030, türkisch Türkisch 1055, us-Englisch 1033, bulgarisch 1026, Kroatisch 1050, Griechisch 1032, Serbisch 2074, mazedonisch 1071, Portugiesisch 2070, litauisch 1063, lettisch 1062, estnisch 1061, ukrainisch 1058, slowenisch 1060, schwedisch 1053, finnisch 1035, norwegisch 1044, Chinesisch 2052, Koreanisch 1042, Japanesisch 1041, vietnamesisch 1066
                    1031, 2057, 1040, 1036, 1034, 1043, 1038, 1029, 1051, 1049, 1048, 1045, 1030, 1055, 1033, 1026, 1050, 1032, 2074, 1071, 2070, 1063, 1062, 1061, 1058, 1060, 1053, 1035, 1044, 2052, 1042, 1041, 1066
                    };
                }
            } // Format_Lcid


        /// <summary>
        /// The LCIDForDisplay for the setup ui is from the bootstrap core constants.
        /// </summary>
        public static int[] Format_LcidForDisplay
            {
            get
                {
                // This table differs from Format_Lcid because some languages use other numbers for
                // the setup UI, for example "deu" 7 here and 1031 there. Some values repeat: 1033
                // appears at both 1 and 14, and 26 at both 20 and 18. A reverse lookup from
                // display id to index therefore cannot be unique.
                return new int[]
                    {
                    // Deutsch 7, Englisch 1033, Italienisch 16, Französisch 12, Spanisch 10, Holländisch 19, Ungarisch 14, Tschechisch 5, Slowakisch 27, Russisch 25, Rumänisch 24, polnisch 21, dänisch Dänisch 6, türkisch 31, us-Englisch 1033, bulgarisch 2, Kroatisch 26, Griechisch 8, Serbisch 26, Mazedonisch 47, Portugiesisch 22, litauisch 39, lettisch 38, estnisch 37, ukrainisch 34, slowenisch 36, schwedisch 29, finnisch 11, norwegisch 20, Chinesisch 2052, Koreanisch 18, Japanesisch 17, vietnamesisch 42
                    7, 1033, 16, 12, 10, 19, 14, 5, 27, 25, 24, 21, 6, 31, 1033, 2, 26, 8, 26, 47, 22, 39, 38, 37, 34, 36, 29, 11, 20, 2052, 18, 17, 42
                };
            }
            } // Format_LcidForDisplay
        } // Languages
    } // namespace GlobalIncludes__ObvoNia_UtilityLanguage
