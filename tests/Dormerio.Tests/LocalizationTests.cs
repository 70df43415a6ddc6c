/*
 * Checks the country and language tables and the lookups built on them. The 2-letter, 3-letter and
 * LCID arrays must line up, and LocalizationViewModel converts and checks codes. ModIdDb keeps one
 * module text per id together with the languages it shows in.
 */
using System.Collections;
using System.Linq;
using Dormerio.Contracts;
using Dormerio.Models;
using Dormerio.Services;
using Dormerio.ViewModels;
using GlobalIncludes__ObvoNia_UtilityLanguage;
using Xunit;

namespace Dormerio.Tests
{
    // The machine's location (kernel32) and the settings (registry) that LocalizationViewModel starts from are Windows only.
    public class LocalizationTests
    {
        [Fact]
        public void EveryDormerioCountryAndLanguageHasItsCodesLcidAndName()
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            // The formats are parallel arrays indexed alike, so equal lengths keep an index into
            // one pointing at the matching entry of another.
            Assert.Equal(Countries.Format_3Letter.Length, Countries.Format_2Letter.Length);
            Assert.All(new[] { Languages.Format_2Letter.Length, Languages.Format_Lcid.Length, Languages.Format_LcidForDisplay.Length },
                length => Assert.Equal(Languages.Format_3Letter.Length, length));
            // Every country that Dormerio uses must convert to a 2-letter code, with AUT giving
            // AT.
            Assert.All(LocalizationViewModel.CountriesExistingInDormerio, country => Assert.NotNull(LocalizationViewModel.ConvertDormerioCountry3ToIso2Country(country, null)));
            Assert.Equal("AT", LocalizationViewModel.ConvertDormerioCountry3ToIso2Country("AUT", null));
            // The 3-letter check ignores case and rejects a 2-letter code.
            Assert.True(LocalizationViewModel.CheckCountry3("aut"));
            Assert.False(LocalizationViewModel.CheckCountry3("AT"));
            Assert.Equal(1031, LocalizationViewModel.GetLcidForLanguage("DEU"));
            // An unknown language code, or a country code such as USA, falls back to 1033, while
            // the lower-case eng maps to a value of its own.
            Assert.Equal(1033, LocalizationViewModel.GetLcidForLanguage("xyz"));
            Assert.Equal(1033, LocalizationViewModel.GetLcidForLanguage("USA"));
            Assert.Equal(2057, LocalizationViewModel.GetLcidForLanguage("eng"));
            // String3ToInt and String3FromInt round-trip a 3-letter code.
            Assert.Equal("ENG", LocalizationViewModel.String3FromInt(LocalizationViewModel.String3ToInt("ENG")));

            // With every language bit set, one display name per language comes back.
            Assert.Equal(Languages.Format_3Letter.Length, ModIdDb.GetDisplayNameOfLanguages(new BitArray(Languages.Format_3Letter.Length, true)).Count());
            // Index 9 gives a display text other than the 2-letter code, and an index beyond the
            // table gives the default.
            Assert.NotEqual("AT", ModIdDb.GetDisplayText_forCountry_orDefault(9, "none"));
            Assert.Equal("none", ModIdDb.GetDisplayText_forCountry_orDefault(10000, "none"));
        }

        [Fact]
        public void ModuleNamesShowForTheirLanguagesOrForAll()
        {
            var names = new ModIdDb();
            // Id 1 is generic, id 2 is German only and id 3 has no language. Adding id 1 again
            // throws, so each id holds one text.
            names.AddText_withId_inLanguages("Walls", 1, ModIdDb.Generic);
            names.AddText_withId_inLanguages("Dächer", 2, "de");
            names.AddText_withId_inLanguages("Unused", 3);
            Assert.Throws<System.ArgumentException>(() => names.AddText_withId_inLanguages("Again", 1, "de"));

            // The test treats bit 0 as German. With it set, the generic and German names show
            // while the text with no language never does. An array with no bit set shows only the
            // generic name.
            var german = new BitArray(Languages.Format_3Letter.Length) { [0] = true };
            Assert.Equal(new[] { "Walls", "Dächer" }, names.GetDisplayNamesOfModules_forLanguages(new uint[] { 1, 2, 3 }, german));
            Assert.Equal(new[] { "Walls" }, names.GetDisplayNamesOfModules_forLanguages(new uint[] { 1, 2, 3 }, new BitArray(1)));
        }
    }
}
