/*
 * Tests FileSelectBox, a Windows Forms dialog over the files of a folder, by selecting and
 * clicking in it from an Application.Idle handler. The chosen JSON file is then deserialized into
 * a LocalMachine.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Burn;
using Dormerio.Dialogs;
using Dormerio.Models;
using Newtonsoft.Json;
using Xunit;

namespace Dormerio.Tests
{
    // The local configuration is a JSON LocalMachine that the user picks in FileSelectBox (run under Xvfb).
    public class LocalConfigurationTests
    {
        /// <summary>
        /// Registers an engine model and then runs the dialog. Pick waits for an idle event while a
        /// FileSelectBox is open, unsubscribes so that it acts only once, and selects the first
        /// list entry. It then clicks the named button or, for null, closes the form.
        /// </summary>
        private static FileInfo Choose(string folder, string button)
        {
            ServiceProvider.Current.RegisterInstance(new EngineModel(DetectionAndPlanTests.NewApplication(new BurnEngine(new string[0]))));
            void Pick(object sender, System.EventArgs e)
            {
                var form = Application.OpenForms.OfType<FileSelectBox>().FirstOrDefault();
                if (form == null) return;
                Application.Idle -= Pick;
                form.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                if (button == null) form.Close();
                else form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            }
            Application.Idle += Pick;
            // Run blocks until the dialog ends and returns the chosen file, or null.
            return FileSelectBox.Run(folder);
        }

        [Fact]
        public void ChosenFileLoadsTheMachineMeasuredBefore()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "machine.json"),
                "{ \"SysTestResult\": 2, \"AllProductCode\": [ { \"Code\": \"{P}\", \"Name\": \"Dormerio\", \"LocalFeatures\": [ \"Walls\" ] } ] }");

            var chosen = Choose(folder, "OK");
            var machine = JsonConvert.DeserializeObject<LocalMachine>(File.ReadAllText(chosen.FullName));

            Assert.Equal(2, machine.SysTestResult);
            // MeasureProductCode finds the product by its code, and with no absent features in the
            // JSON, AbsentFeatures is empty rather than null.
            var product = machine.MeasureProductCode("{P}");
            Assert.Equal(new[] { "Walls" }, product.LocalFeatures);
            Assert.Empty(product.AbsentFeatures);
            // Cancel and a plain close both return null, and the OK between them shows the dialog
            // opens again after a cancel. A folder that doesn't exist returns null as well.
            Assert.Null(Choose(folder, "Cancel"));
            Choose(folder, "OK");
            Assert.Null(Choose(folder, null));
            Assert.Null(FileSelectBox.Run(Path.Combine(folder, "missing")));
            Directory.Delete(folder, true);
        }
    }
}
