/*
 * Tests how traces of earlier installations are read. ReadUpgradeH parses the #define lines of
 * ne_upgrades.h in the engine's working directory into traces added to a LocalMachine. Each
 * ReadTracesOfAnInstallation then finds its common program data folder and its net manager
 * settings on disk. Static helpers read the countries and languages from the Etc folders of an
 * installation.
 */
using System.IO;
using System.Linq;
using Burn;
using Dormerio.Contracts;
using Dormerio.Models;
using Dormerio.Models.PreviousDormerio;
using Dormerio.Services;
using Dormerio.Services.PreviousDormerio;
using Xunit;

namespace Dormerio.Tests
{
    // Whether a trace is still installed, its install paths and the settings of releases before 2022 come from the registry: Windows only.
    public class PreviousInstallationTests
    {
        [Fact]
        public void UpgradeHeaderInTheWorkingFolderGivesTheTracesOfEarlierInstallations()
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var engine = new EngineModel(DetectionAndPlanTests.NewApplication(new BurnEngine(new string[0])));
            ServiceProvider.Current.RegisterInstance(engine);
            // The header goes into the engine's real working directory, so the finally block
            // deletes it.
            var header = Path.Combine(engine.WorkingDirectory, "ne_upgrades.h");
            // UPG1 and UPX1 define one trace each, and UPG2 with State Off adds none, as the two
            // expected traces show. The traces come back in the order of the entries, 2023 before
            // 2019.
            File.WriteAllLines(header, new[]
            {
                "#ifndef NE_UPGRADES", "#define UPG1_Main_Release \"2023\"", "#define UPG1_GUIText \"Dormerio 2023\"",
                "#define UPG1_Build_Tag \"T\"", "#define UPG1_Regkey \"SOFTWARE\\DORMEBEX\\T\\2023.0\"",
                "#define UPX1_Main_Release \"2019\"", "#define UPX1_GUIText \"Dormerio 2019\"", "#define UPX1_Build_Tag \"T\"",
                "#define UPX1_Regkey \"SOFTWARE\\DORMEBEX\\T\\2019.0\"", "#define UPG2_Main_Release \"2024\"", "#define UPG2_State \"Off\"", "#endif",
            });
            try
            {
                var machine = new LocalMachine();
                new ReadUpgradeH().NewReadTracesOfAnInstallationInLocalMachine(machine);
                Assert.Equal(new[] { "Dormerio 2023", "Dormerio 2019" }, machine.AllPrevious.Select(t => t.DisplayName));
                Assert.Equal(new[] { 2023, 2019 }, machine.AllPrevious.Select(t => t.MainRelease));
                // The common program data path ends in the tag and the main release under
                // Dormebex.
                Assert.EndsWith(Path.Combine("Dormebex", "T", "2023"), machine.AllPrevious[0].PathCommonProgramData);
            }
            finally
            {
                File.Delete(header);
            }

            // A trace built from an empty dictionary throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new ReadTracesOfAnInstallation(new System.Collections.Generic.Dictionary<string, string>()));
        }

        [Fact]
        public void NetManagerFileOfARecentReleaseGivesTheWorkgroupNetPathAndNetId()
        {
            // Path.Combine drops the common data folder before a rooted tag, so the data folder of this trace is a temporary one.
            var tag = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var net = Directory.CreateDirectory(Path.Combine(tag, "Net", "Net")).Parent.FullName;
            File.WriteAllText(Path.Combine(net, "Net", "Net.Id"), "ID42");
            // Only the version and build tag are given. absent is built before NetManager.xml
            // exists and present after it, so the settings are read when a trace is constructed.
            var data = new System.Collections.Generic.Dictionary<string, string> { { ReadUpgradeH.Version, "2023" }, { ReadUpgradeH.BuildTag, tag } };
            var absent = new ReadTracesOfAnInstallation(data, false);
            Directory.CreateDirectory(Path.Combine(tag, "2023", "Etc"));
            // Active set to 1 with a Path makes the trace a net manager with that net path, and
            // Net/Net.Id under the path holds the net id.
            File.WriteAllText(Path.Combine(tag, "2023", "Etc", "NetManager.xml"), $"<DormerioNetManagerSettings><Active>1</Active><Path>{net}</Path></DormerioNetManagerSettings>");
            var present = new ReadTracesOfAnInstallation(data, false);
            Assert.Equal(Path.Combine(tag, "2023"), present.GetPathCPD());
            Assert.True(present.GetIsNetmanager());
            Assert.Equal(net, present.GetPathNet());
            Assert.Equal("ID42", present.GetNetId());
            // Without the settings file the trace is no net manager, has a null net path and an
            // empty net id.
            Assert.False(absent.GetIsNetmanager());
            Assert.Null(absent.GetPathNet());
            Assert.Equal(string.Empty, absent.GetNetId());
            Directory.Delete(tag, true);
        }

        [Fact]
        public void CountriesAndLanguagesAreReadFromTheEtcFolders()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // Only Etc folders with a three-letter suffix count as countries. Etc.DE, Etc,
            // Etcetera and the Sub folder below Etc don't.
            foreach (var name in new[] { "Etc.DEU", "Etc.AUT", "Etc.DE", "Etc", "Etcetera", Path.Combine("Etc", "Sub") }) Directory.CreateDirectory(Path.Combine(folder, name));
            // Languages come from l_xxx_01.txc files in Etc: l_en has two letters and l_eng ends
            // in 02, so only deu counts.
            foreach (var name in new[] { "l_deu_01.txc", "l_en_01.txc", "l_eng_02.txc" }) File.WriteAllText(Path.Combine(folder, "Etc", name), string.Empty);

            Assert.Equal(new[] { "AUT", "DEU" }, ReadTracesOfAnInstallation.GetEtcCountriesFromDirectory(folder).OrderBy(c => c));
            Assert.Equal(new[] { "deu" }, ReadTracesOfAnInstallation.GetEtcLanguagesFromDirectory(folder));
            // A folder that doesn't exist gives no countries.
            Assert.Empty(ReadTracesOfAnInstallation.GetEtcCountriesFromDirectory(Path.Combine(folder, "missing")));
            Directory.Delete(folder, true);
        }
    }
}
