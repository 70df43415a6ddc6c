/*
 * Tests the Plan read from INI text or from a PlanModel, and what it makes the engine plan. The
 * Root section sets the default country, the launch action and the overwrite patterns. Each
 * Collection_ section names the countries, what applies to present or absent packages, and the
 * features. The first test runs a plan after a detection started with DetectionAndPlanTests.Start.
 * PlanModel plans also need the build configuration from BuildConfigurationTests.Write behind a
 * registered DormerioServices. The last test pins the status of a parallel local installation
 * against a network path.
 */
using System.Linq;
using Dormerio.Enums;
using Dormerio.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Dormerio.Tests
{
    public class PlanTests
    {
        /// <summary>
        /// Collection_Std covers the packages Stddeu and Stdaut through its countries deu and aut.
        /// StdDeu matches the AOM pattern and gets Always, while StdAut matches only the NOM
        /// pattern and gets Never, as the second test asserts.
        /// </summary>
        private const string Ini = "[Root]\nDefaultCountry=deu\nLaunch=Modify\nModify=F\nOverwriteOptionAOM=Stdd.*\nOverwriteOptionNOM=.*\n"
            + "[Collection_Std]\nCountry=deu aut\nApplyPresent=Present\nApplyAbsent=None\nFeature=Walls\nDefault=Roofs\n"
            + "[Collection_Prg]\nCountry=Empty\nApplyPresent=Repair\n";

        [Fact]
        public void PlanFileDecidesPackagesAndFeaturesTheEnginePlans()
        {
            var (engine, root, installation) = DetectionAndPlanTests.Start(ResumeType.None, "installed true",
                "package Stddeu Present Walls=Absent Roofs=Absent Ctr.deu=Absent Other=Local", "package Stdaut Present Roofs=Absent", "package Prg Present");
            // The plan runs through the same detection and engine as Start, so it ends with the
            // root in Applied.
            installation.RunPlanByMultiPass(Plan.ReadIniFromText(Ini));
            DetectionAndPlanTests.Await(root, InstallationState.Applied);

            Assert.Equal(LaunchAction.Modify, engine.PlannedAction);
            // Present Std packages follow ApplyPresent=Present, and Prg follows its own
            // ApplyPresent=Repair.
            Assert.Equal(new[] { RequestState.Present, RequestState.Present, RequestState.Repair }, new[] { "Stddeu", "Stdaut", "Prg" }.Select(p => engine.Planned[p]).ToArray());
            // In Stddeu, whose suffix is the default country deu, Walls, Roofs and Ctr.deu end
            // Local and the unlisted Other ends Absent. In Stdaut, Roofs stays Absent.
            Assert.Equal(new[] { FeatureState.Local, FeatureState.Local, FeatureState.Local, FeatureState.Absent, FeatureState.Absent },
                new[] { "Stddeu/Walls", "Stddeu/Roofs", "Stddeu/Ctr.deu", "Stddeu/Other", "Stdaut/Roofs" }.Select(f => engine.PlannedFeatures[f]).ToArray());
        }

        [Fact]
        public void WrittenPlanReadsBackWithItsRulesAndOverwriteModes()
        {
            // Reading, writing and reading again checks that WriteIni keeps the rules;
            // Uninstall=all replaces Modify=F, which the plan reports as uninstall-all.
            var plan = Plan.ReadIniFromText(Plan.ReadIniFromText(Ini.Replace("Modify=F", "Uninstall=all")).WriteIni());
            Assert.Equal(RequestState.Repair, plan.CalculatePackageidAtPresent()["Prg"]);
            Assert.Equal(new[] { "Prg" }, plan.CollectPackages('A'));
            Assert.Equal(OverwriteMode.Always, plan.CalculateOverwrite()["StdDeu"]);
            Assert.Equal(OverwriteMode.Never, plan.CalculateOverwrite()["StdAut"]);
            Assert.False(plan.CalculateOverwrite().ContainsKey("Prg"));
            Assert.True(plan.CalcIsUninstallAll);
            Assert.False(plan.UnusedFeatureToAbsent);
            // Collection text with no Root section reads as null.
            Assert.Null(Plan.ReadIniFromText("[Collection_Std]\nCountry=deu\n"));
        }

        [Fact]
        public void OptionsPlanTheConfiguredPackagesWithTheMatchingFeaturesFoldersAndOverwrite()
        {
            DetectionAndPlanTests.Start(ResumeType.None, "installed true", "package prgDE Present DEU.Ctr=Absent ENG.Ctr=Absent Com.Walls=Absent Com.Roofs=Absent",
                "package prgAT Absent", "package prg64DE Absent", "package prg64AT Absent");
            // The configuration written here supplies the nugget prg with splits @ and 64 and
            // countries DE and AT, which together name prgDE, prgAT, prg64DE and prg64AT.
            BuildConfigurationTests.Write("T", "WibuVersion=7");
            ServiceProvider.Current.RegisterInstance(new DormerioServices());
            var model = new PlanModel { Country = "DEU", InsRepMod = LaunchAction.Install, PathPrgMsi = "/opt/dormerio" };
            model.Com.Add("Walls");

            // For prgDE the features are the country feature for DEU and the Com feature the model
            // picks, and the model's PathPrgMsi becomes the single install folder.
            var plan = PlanPbc.ReadPlanModel(model, Plan.ReadPlanModel(model));
            Assert.Equal(new[] { "DEU.Ctr", "Com.Walls" }, plan.CalculateFeatures()["prgDE"].ToArray());
            Assert.Equal(RequestState.Present, plan.CalculatePackageidAtPresent()["prgDE"]);
            Assert.Equal(RequestState.None, plan.CalculatePackageidAtPresent()["prgAT"]);
            Assert.Equal("/opt/dormerio", Assert.Single(plan.CalculateInstallFolder()).Value);
            Assert.Equal(OverwriteMode.Always, Assert.Single(plan.CalculateOverwrite()).Value);

            // The plan reads the model on each Calculate call. After the switch to Modify with the
            // LocalOrParallelPrg uninstall, prgDE turns Absent without the plan being read again.
            model.InsRepMod = LaunchAction.Modify;
            model.Uninstall = Uninstall.LocalOrParallelPrg;
            Assert.Equal(RequestState.Absent, plan.CalculatePackageidAtPresent()["prgDE"]);

            model.Prq.Add("NetFx");
            var withPrerequisites = Plan.ReadPlanModel(model);
            // Requesting Absent for the AlwaysLocal region leaves the prerequisite collection at
            // None.
            withPrerequisites.ApplyRequestToRegion(RegionTraits.AlwaysLocal, RequestState.Absent);
            Assert.Equal(RequestState.None, withPrerequisites.Collection[DetectionModel.PrerequisitePrefix].AtPresent);
            // Merge takes IanPreparingBeta from the other model.
            model.Merge(new PlanModel { IanPreparingBeta = 1 });
            Assert.Equal(1, model.IanPreparingBeta);
        }

        [Fact]
        public void ParallelStdStatusFollowsTheNetworkPathAndTheInstalledParts()
        {
            // The six cases show the following rules. A blank first path or a false third flag
            // gives NotInstalled. Otherwise, a true first flag gives Final and a false second flag
            // gives Prepared. Paths that are equal apart from case and a trailing separator give
            // LocalIsGood, and different paths give Required.
            Assert.Equal(CompareLocalstdNetmgrpath.NotInstalled, MultiPassModel.CalculateStatusRegardingParallelStd(true, true, true, " ", "/a"));
            Assert.Equal(CompareLocalstdNetmgrpath.NotInstalled, MultiPassModel.CalculateStatusRegardingParallelStd(true, true, false, "/a", "/a"));
            Assert.Equal(CompareLocalstdNetmgrpath.Final, MultiPassModel.CalculateStatusRegardingParallelStd(true, false, true, "/a", "/b"));
            Assert.Equal(CompareLocalstdNetmgrpath.Prepared, MultiPassModel.CalculateStatusRegardingParallelStd(false, false, true, "/a", "/b"));
            Assert.Equal(CompareLocalstdNetmgrpath.LocalIsGood, MultiPassModel.CalculateStatusRegardingParallelStd(false, true, true, "/A/", "/a"));
            Assert.Equal(CompareLocalstdNetmgrpath.Required, MultiPassModel.CalculateStatusRegardingParallelStd(false, true, true, "/a", "/b"));
        }
    }
}
