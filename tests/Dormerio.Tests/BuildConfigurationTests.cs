/*
 * Tests reading the build configuration. The configuration comes from a key=value source file in a
 * fresh temporary folder, and a per-user file in the profile folder, named after the tag and the
 * version, overrides single keys. Content nuggets come from the ContentNugget_ keys, and the
 * services name the release phase of a build number. Write is also used by PlanTests, which needs
 * a valid configuration before it reads a plan model.
 */
using System;
using System.IO;
using System.Linq;
using Burn;
using Dormerio.Contracts;
using Dormerio.Enums;
using Dormerio.Models;
using Dormerio.Services;
using Xunit;
using static Dormerio.BuildConfiguration;

namespace Dormerio.Tests
{
    public class BuildConfigurationTests
    {
        /// <summary>
        /// Writes a base configuration plus the extra lines and points
        /// DormerioServices.FullNameOfSource at the file. Without a WibuVersion line among the
        /// extras the configuration reads as invalid, as the second test shows. A console logger is
        /// registered first, so logging has a target without a running engine.
        /// </summary>
        public static string Write(string tag, params string[] extra)
        {
            ServiceProvider.Current.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "buildConfiguration.txt");
            File.WriteAllLines(path, new[]
            {
                "Name=Dormerio", "Version=21", "Tag=" + tag, "Reg=DORM", "UpgradeOption=Yes", "IncludeSetupSchedTasks=No",
                "ForceUiCulture=1031", "FileVersion=1.2018.1.2828",
                "ContentNugget_Prg_ContentRegion=prg", "ContentNugget_Prg_Splits=@,64", "ContentNugget_Prg_Ctr=DE AT",
                "ContentNugget_Prg_OverwriteMode=always", "ContentNugget_Prg_LocalOrParallelPrg=Yes",
            }.Concat(extra));
            DormerioServices.FullNameOfSource = path;
            return path;
        }

        [Fact]
        public void SourceFileGivesTheConfigurationItsNuggetsAndTheUsersTweaks()
        {
            // The tweak file lands in the real profile folder, so a unique tag keeps its name from
            // clashing with any other file, and the finally block deletes it.
            var tag = "T" + Guid.NewGuid().ToString("N");
            Write(tag, "WibuVersion=7");
            var tweak = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), tag + ".21.buildConfiguration.txt");
            File.WriteAllLines(tweak, new[] { "Name=Tweaked", "ContentNugget_Prg_ContentRegion=Prg_ContentRegion=std", "ContentNugget_Prg_Splits=Prg_Splits=64, @" });
            try
            {
                var configuration = new DormerioServices().Configuration;
                Assert.True(configuration.Valid);
                Assert.Equal(tag, configuration.Tag);
                Assert.Equal("Tweaked", configuration.Name);
                Assert.Equal(1031, configuration.ForceUiCulture);
                var nugget = ContentNugget.Read(configuration).Single();
                Assert.Equal("std", nugget.ContentRegion);
                // The package ids follow the tweaked split order, 64 before @, with @ adding no
                // suffix, and each split is crossed with the countries DE and AT from the source
                // file.
                Assert.Equal(new[] { "std64DE", "std64AT", "stdDE", "stdAT" }, nugget.PackageId);
                Assert.Equal(OverwriteMode.Always, nugget.Overwrite);
                Assert.True(nugget.LocalOrParallelPrg);
            }
            finally
            {
                File.Delete(tweak);
            }
        }

        [Fact]
        public void MissingKeyLeavesTheConfigurationInvalidAndIsReadAgain()
        {
            Write("T");
            var services = new DormerioServices();
            Assert.False(services.Configuration.Valid);
            // default(BuildConfiguration) yields ForceUiCulture 0, whereas the file above sets
            // 1031.
            Assert.Equal(0, default(BuildConfiguration).ForceUiCulture);
            // The same services object turns valid after the file is rewritten with WibuVersion,
            // so an invalid configuration is read again on the next access and not kept.
            Write("T", "WibuVersion=7");
            Assert.True(services.Configuration.Valid);
        }

        [Fact]
        public void BuildNumberNamesTheReleasePhase()
        {
            // An engine whose bundle sets only WixBundleVersion is registered before
            // BuildFromNumber is called.
            ServiceProvider.Current.RegisterInstance(new EngineModel(DetectionAndPlanTests.NewApplication(new BurnEngine(new[] { "variable WixBundleVersion 1.0.0.0" }))));
            var services = new DormerioServices();
            // Each assertion pins the minor part of a version, the build number, to the start of
            // the text it yields.
            Assert.StartsWith("2030-1-8 ( ", services.BuildFromNumber(new Version(1, 2018)));
            Assert.StartsWith("2021 WIP", services.BuildFromNumber(new Version(1, 1100)));
            Assert.StartsWith("2031-0-1", services.BuildFromNumber(new Version(1, 2151)));
        }
    }
}
