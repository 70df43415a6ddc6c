/*
 * Stores texts under numeric ids, each tagged with the language codes it applies to, and turns
 * language bit sets and country indices into readable names. The static helpers read a BitArray by
 * position, so bit n selects entry n of a Languages table. The instance keeps two dictionaries
 * with the same keys: AddText_withId_inLanguages fills them and Lookup reads them.
 * GetDisplayNamesOfModules_forLanguages turns the bits into two-letter codes, looks up each module
 * id with them, and drops the empty results that mean no match.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GlobalIncludes__ObvoNia_UtilityLanguage;

#endregion

namespace Dormerio.Models
{
    /// <summary>
    ///     For display names geared towards by languages and a default value if such a name does not exists.
    /// </summary>
    public class ModIdDb
    {
        #region Public Methods and Operators

        public static void ApplyTranslationOfLcid_toAction(int i, Action<string> ac)
        {
            // Passing false ignores the user's overrides of culture settings, so the name comes
            // from the stock culture data.
            var c = new CultureInfo(i, false);
            ac.Invoke(c.DisplayName);
        }

        public static IEnumerable<string> GetDisplayNameOfLanguages(BitArray languages)
        {
            foreach (var i in Lcid_fromLanguages(languages))
            {
                // The lambda writes into this local; if the display name is empty, nothing is
                // yielded for that id.
                var displayTest = string.Empty;
                ApplyTranslationOfLcid_toAction(i, s => { displayTest = s; });

                if (displayTest != string.Empty)
                {
                    yield return displayTest;
                }
            }
        }

        public static string GetDisplayText_forCountry_orDefault(uint country, string defaultText)
        {
            var text = defaultText;

            // Both tables are bounds-checked first, so the 3-letter fallback in the catch cannot
            // index out of range.
            if (country >= Countries.Format_2Letter.Length)
            {
                return text;
            }

            if (country >= Countries.Format_3Letter.Length)
            {
                return text;
            }

            var c = Countries.Format_2Letter[country];
            // Set before the lookup so that an empty DisplayName leaves the two-letter code as the
            // result.
            text = c;

            try
            {
                var regionInfo = new RegionInfo(c);

                if (!string.IsNullOrEmpty(regionInfo.DisplayName))
                {
                    // Names under 27 characters are kept whole; a 27-character or longer name
                    // becomes its first 27 characters plus "...", for example 30 characters in
                    // total.
                    if (regionInfo.DisplayName.Length < 27)
                    {
                        text = regionInfo.DisplayName;
                    }
                    else
                    {
                        text = regionInfo.DisplayName.Substring(0, 27) + "...";
                    }
                }
            }
            catch (Exception)
            {
                // RegionInfo throws for a name it does not know, in which case the three-letter
                // code is shown instead.
                text = Countries.Format_3Letter[country];
            }

            return text;
        }

        public static IEnumerable<string> Lang2Letter_fromLanguages(BitArray languages)
        {
            var count = 0;

            foreach (var s in Languages.Format_2Letter)
            {
                // Bits beyond languages.Count count as unset, so bits {true,false,true} yield
                // table entries 0 and 2.
                if (count < languages.Count && languages[count])
                {
                    yield return s;
                }

                count++;
            }
        }

        public static IEnumerable<int> Lcid_fromLanguages(BitArray languages)
        {
            var count = 0;

            foreach (var s in Languages.Format_LcidForDisplay)
            {
                // Because of short-circuiting, count stops increasing once it reaches
                // languages.Count, and the remaining entries are skipped. This gives the same
                // selection as Lang2Letter_fromLanguages.
                if (count < languages.Count && languages[count++])
                {
                    yield return s;
                }
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Filled together with id_text, so both dictionaries hold the same ids.
        /// </summary>
        private readonly Dictionary<uint, string[]> id_languages;

        private readonly Dictionary<uint, string> id_text;

        #endregion

        #region Constructors and Destructors

        public ModIdDb()
        {
            id_languages = new Dictionary<uint, string[]>();
            id_text = new Dictionary<uint, string>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A text tagged with this code is returned by Lookup whatever languages are requested.
        /// </summary>
        public static string Generic
        {
            get
            {
                return "xx";
            }
        }

        #endregion

        #region Public Methods and Operators

        public void AddText_withId_inLanguages(string text, uint Id, params string[] languages)
        {
            // An empty language list stores nothing and raises no error. A duplicate id throws an
            // exception, and the params array is stored as given.
            if (languages.Length == 0)
            {
                return;
            }

            if (!id_languages.ContainsKey(Id) && !id_text.ContainsKey(Id))
            {
                id_languages.Add(Id, languages);
                id_text.Add(Id, text);
            }
            else
            {
                throw new ArgumentException("parameter not unique", "Id");
            }
        }

        public IEnumerable<string> GetDisplayNamesOfModules_forLanguages(IEnumerable<uint> moduleCodes, BitArray languages)
        {
            foreach (var i in moduleCodes)
            {
                var text = Lookup(i, Lang2Letter_fromLanguages(languages));
                if (!string.IsNullOrEmpty(text))
                {
                    yield return text;
                }
            }
        }

        public string Lookup(uint id, IEnumerable<string> languages)
        {
            if (!id_text.ContainsKey(id))
            {
                return string.Empty;
            }

            if (!id_languages.ContainsKey(id))
            {
                return string.Empty;
            }

            // Example: a text tagged {"de","en"} requested with {"fr"} returns empty, while a text
            // tagged {"xx"} is returned even for an empty request.
            if (!id_languages[id].Contains(Generic))
            {
                var b = false;
                foreach (var s in languages)
                {
                    if (id_languages[id].Contains(s))
                    {
                        b = true;
                        break;
                    }
                }

                if (!b)
                {
                    return string.Empty;
                }
            }

            return id_text[id];
        }

        #endregion
    }
}
