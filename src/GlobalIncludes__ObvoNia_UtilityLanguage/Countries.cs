/*
 * Holds two parallel country code tables that callers match by index, so entry i of the
 * three-letter list and entry i of the two-letter list belong together. Both lists hold 251
 * strings, and both use "nem" as entry 0. Each getter builds a new array on every call, so a
 * caller can change or sort its copy without affecting later reads. To keep the pairing, a caller
 * looks a code up by its index in one array and reads the same index in the other. Indices 0 to 46
 * are in a fixed order of their own, and the remaining entries follow in alphabetical order of the
 * three-letter code.
 */
namespace GlobalIncludes__ObvoNia_UtilityLanguage 
    {
    public class Countries
        {
        /// <summary>
        /// Returns its argument unchanged, so every table entry is exactly the literal written in
        /// the list.
        /// </summary>
        private static string _T(string x) => x;

        /// <summary>
        /// Format for format3Letter
        /// </summary>
        public static string[] Format_3Letter
            {
            // Index positions here are shared with Format_2Letter, so adding, removing or moving
            // an entry needs the same change at the same index there, or every later pairing
            // shifts.
            get
                {
                // The three-letter codes are lower case. Alphabetical order starts only at index
                // 47, so the array as a whole is not sorted and cannot be binary-searched.
                return new string[] 
                    {
                    _T("nem"), _T("deu"), _T("eng"), _T("ita"), _T("fra"), _T("spa"), _T("hol"), _T("ung"), _T("swi"), _T("aut"), _T("tch"), _T("slk"), _T("rus"), _T("rum"), _T("pol"), _T("dan"), _T("usa"), _T("svn"), _T("prt"), _T("trk"), _T("bul"), _T("hrv"), _T("grc"), _T("yug"), _T("mkd"), _T("ltu"), _T("lva"), _T("est"), _T("mda"), _T("ukr"), _T("swe"), _T("fin"), _T("nor"), _T("bel"), _T("chn"), _T("cyp"), _T("kor"), _T("jpn"), _T("bra"), _T("aus"), _T("can"), _T("ind"), _T("mex"), _T("idn"), _T("arg"), _T("chl"), _T("vnm"), _T("abw"), _T("afg"), _T("ago"), _T("aia"), _T("ala"), _T("alb"), _T("and"), _T("are"), _T("arm"), _T("asm"), _T("ata"), _T("atf"), _T("atg"), _T("aze"),
                    _T("bdi"), _T("ben"), _T("bes"), _T("bfa"), _T("bgd"), _T("bhr"), _T("bhs"), _T("bih"), _T("blm"), _T("blr"), _T("blz"), _T("bmu"), _T("bol"), _T("brb"), _T("brn"), _T("btn"), _T("bvt"), _T("bwa"), _T("caf"), _T("cck"), _T("civ"), _T("cmr"), _T("cod"), _T("cog"), _T("cok"), _T("col"), _T("com"), _T("cpv"), _T("cri"), _T("cub"), _T("cuw"), _T("cxr"), _T("cym"), _T("dji"), _T("dma"), _T("dom"), _T("dza"), _T("ecu"), _T("egy"), _T("eri"), _T("esh"), _T("eth"), _T("fji"), _T("flk"), _T("fro"), _T("fsm"), _T("gab"), _T("geo"), _T("ggy"), _T("gha"), _T("gib"), _T("gin"), _T("glp"), _T("gmb"), _T("gnb"), _T("gnq"), _T("grd"), _T("grl"), _T("gtm"), _T("guf"), _T("gum"), _T("guy"),
                    _T("hkg"), _T("hmd"), _T("hnd"), _T("hti"), _T("imn"), _T("iot"), _T("irl"), _T("irn"), _T("irq"), _T("isl"), _T("isr"), _T("jam"), _T("jey"), _T("jor"), _T("kaz"), _T("ken"), _T("kgz"), _T("khm"), _T("kir"), _T("kna"), _T("kwt"), _T("lao"), _T("lbn"), _T("lbr"), _T("lby"), _T("lca"), _T("lie"), _T("lka"), _T("lso"), _T("lux"), _T("mac"), _T("maf"), _T("mar"), _T("mco"), _T("mdg"), _T("mdv"), _T("mhl"), _T("mli"), _T("mlt"), _T("mmr"), _T("mne"), _T("mng"), _T("mnp"), _T("moz"), _T("mrt"), _T("msr"), _T("mtq"), _T("mus"), _T("mwi"), _T("mys"), _T("myt"), _T("nam"), _T("ncl"), _T("ner"), _T("nfk"), _T("nga"), _T("nic"), _T("niu"), _T("npl"), _T("nru"), _T("nzl"), _T("omn"), _T("pak"), _T("pan"), _T("pcn"), _T("per"), _T("phl"), _T("plw"), _T("png"), _T("pri"), _T("prk"), _T("pry"), _T("pse"), _T("pyf"), _T("qat"), _T("reu"), _T("rwa"), _T("sau"), _T("sdn"), _T("sen"), _T("sgp"), _T("sgs"), _T("shn"), _T("sjm"), _T("slb"), _T("sle"),
                    _T("slv"), _T("smr"), _T("som"), _T("spm"), _T("ssd"), _T("stp"), _T("sur"), _T("swz"), _T("sxm"), _T("syc"), _T("syr"), _T("tca"), _T("tcd"), _T("tgo"), _T("tha"), _T("tjk"), _T("tkl"), _T("tkm"), _T("tls"), _T("ton"), _T("tto"), _T("tun"), _T("tuv"), _T("twn"), _T("tza"), _T("uga"), _T("umi"), _T("ury"), _T("uzb"), _T("vat"), _T("vct"), _T("ven"), _T("vgb"), _T("vir"), _T("vut"), _T("wlf"), _T("wsm"), _T("xkx"), _T("yem"), _T("zaf"), _T("zmb"), _T("zwe")
                    };
                }
            } // Format_3Letter


        /// <summary>
        /// Format for format2Letter
        /// </summary>
        public static string[] Format_2Letter
            {
            // The two-letter codes are upper case except entry 0, which repeats the lower-case
            // "nem" of the three-letter list.
            get
                {
                // This list follows the three-letter order rather than its own alphabet: index 87
                // "com" pairs with "KM" and index 93 "cym" pairs with "KY".
                return new string[]
                    {
                    _T("nem"), _T("DE"), _T("GB"), _T("IT"), _T("FR"), _T("ES"), _T("NL"), _T("HU"), _T("CH"), _T("AT"), _T("CZ"), _T("SK"), _T("RU"), _T("RO"), _T("PL"), _T("DK"), _T("US"), _T("SI"), _T("PT"), _T("TR"), _T("BG"), _T("HR"), _T("GR"), _T("RS"), _T("MK"), _T("LT"), _T("LV"), _T("EE"), _T("MD"), _T("UA"), _T("SE"), _T("FI"), _T("NO"), _T("BE"), _T("CN"), _T("CY"), _T("KR"), _T("JP"), _T("BR"), _T("AU"),
                    _T("CA"), _T("IN"), _T("MX"), _T("ID"), _T("AR"), _T("CL"), _T("VN"), _T("AW"), _T("AF"), _T("AO"), _T("AI"), _T("AX"), _T("AL"), _T("AD"), _T("AE"), _T("AM"), _T("AS"), _T("AQ"), _T("TF"), _T("AG"), _T("AZ"), _T("BI"), _T("BJ"), _T("BQ"), _T("BF"), _T("BD"), _T("BH"), _T("BS"), _T("BA"), _T("BL"), _T("BY"), _T("BZ"), _T("BM"), _T("BO"), _T("BB"), _T("BN"), _T("BT"), _T("BV"), _T("BW"), _T("CF"), _T("CC"), _T("CI"), _T("CM"), _T("CD"), _T("CG"), _T("CK"), _T("CO"), _T("KM"), _T("CV"), _T("CR"), _T("CU"), _T("CW"), _T("CX"), _T("KY"), _T("DJ"), _T("DM"), _T("DO"), _T("DZ"), _T("EC"), _T("EG"), _T("ER"), _T("EH"), _T("ET"), _T("FJ"), _T("FK"), _T("FO"), _T("FM"),
                    _T("GA"), _T("GE"), _T("GG"), _T("GH"), _T("GI"), _T("GN"), _T("GP"), _T("GM"), _T("GW"), _T("GQ"), _T("GD"), _T("GL"), _T("GT"), _T("GF"), _T("GU"), _T("GY"), _T("HK"), _T("HM"), _T("HN"), _T("HT"), _T("IM"), _T("IO"), _T("IE"), _T("IR"), _T("IQ"), _T("IS"), _T("IL"), _T("JM"), _T("JE"), _T("JO"), _T("KZ"), _T("KE"), _T("KG"), _T("KH"), _T("KI"), _T("KN"), _T("KW"), _T("LA"), _T("LB"), _T("LR"), _T("LY"), _T("LC"), _T("LI"), _T("LK"), _T("LS"), _T("LU"), _T("MO"), _T("MF"), _T("MA"), _T("MC"), _T("MG"), _T("MV"), _T("MH"), _T("ML"), _T("MT"), _T("MM"), _T("ME"), _T("MN"), _T("MP"),
                    _T("MZ"), _T("MR"), _T("MS"), _T("MQ"), _T("MU"), _T("MW"), _T("MY"), _T("YT"), _T("NA"), _T("NC"), _T("NE"), _T("NF"), _T("NG"), _T("NI"), _T("NU"), _T("NP"), _T("NR"), _T("NZ"), _T("OM"), _T("PK"), _T("PA"), _T("PN"), _T("PE"), _T("PH"), _T("PW"), _T("PG"), _T("PR"), _T("KP"), _T("PY"), _T("PS"), _T("PF"), _T("QA"), _T("RE"), _T("RW"), _T("SA"), _T("SD"), _T("SN"), _T("SG"), _T("GS"), _T("SH"), _T("SJ"), _T("SB"), _T("SL"), _T("SV"), _T("SM"), _T("SO"), _T("PM"), _T("SS"), _T("ST"), _T("SR"), _T("SZ"), _T("SX"), _T("SC"), _T("SY"), _T("TC"), _T("TD"), _T("TG"), _T("TH"),
                    _T("TJ"), _T("TK"), _T("TM"), _T("TL"), _T("TO"), _T("TT"), _T("TN"), _T("TV"), _T("TW"), _T("TZ"), _T("UG"), _T("UM"), _T("UY"), _T("UZ"), _T("VA"), _T("VC"), _T("VE"), _T("VG"), _T("VI"), _T("VU"), _T("WF"), _T("WS"), _T("XK"), _T("YE"), _T("ZA"), _T("ZM"), _T("ZW")
                    };
                }
            } // Format_2Letter
        } // Countries
    } // namespace GlobalIncludes__ObvoNia_UtilityLanguage
