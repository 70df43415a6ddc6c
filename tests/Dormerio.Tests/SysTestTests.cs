/*
 * Sets up a run by hand with console logging, an engine model over an empty BurnEngine, a build
 * configuration and the services. It then puts a shell script named DormerioSysTest.EXE in the
 * engine's working directory and checks that SysTestModel starts it with a /lng: switch and
 * /develop. The script writes OK:Memory and then its arguments to a report, which the test polls
 * before reading.
 */
using System.IO;
using System.Threading;
using Burn;
using Dormerio.Contracts;
using Dormerio.Models;
using Dormerio.Services;
using Xunit;

namespace Dormerio.Tests
{
    // The hidden run reads the command line through shell32 (Windows only) before it starts the program.
    public class SysTestTests
    {
        [Fact]
        public void TestProgramFoundInTheWorkingFolderRunsWithTheLanguageAndDevelopSwitch()
        {
            var sp = ServiceProvider.Current;
            sp.RegisterInstance<ILoggingService>(new LoggingService.ConsoleLogging());
            var engine = new EngineModel(DetectionAndPlanTests.NewApplication(new BurnEngine(new string[0])));
            sp.RegisterInstance(engine);
            BuildConfigurationTests.Write("T", "WibuVersion=7");
            sp.RegisterInstance(new DormerioServices());
            var program = Path.Combine(engine.WorkingDirectory, "DormerioSysTest.EXE");
            // The script writes its report to a relative path, so finding the report in
            // WorkingDirectory shows the program was started there.
            File.WriteAllText(program, "#!/bin/sh\necho OK:Memory > DormerioSysTest.txt\necho \"$@\" >> DormerioSysTest.txt\n");
            var report = Path.Combine(engine.WorkingDirectory, "DormerioSysTest.txt");
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            try
            {
                var sysTest = new SysTestModel();
                sp.RegisterInstance(sysTest);
                sp.Engage(0);

                sysTest.RunSystestWindow();
                // The test waits up to five seconds for the arguments line, because the report can
                // exist after the first echo and before the second.
                for (int i = 0; i < 500 && !(File.Exists(report) && File.ReadAllText(report).Contains("/lng:")); i++) Thread.Sleep(10);
                var lines = File.ReadAllLines(report);
                Assert.Equal("OK:Memory", lines[0]);
                Assert.StartsWith("/lng:", lines[1]);
                Assert.Contains("/develop", lines[1]);
            }
            finally
            {
                // Both files lie in the shared working directory, so they are removed even when an
                // assert fails.
                File.Delete(program);
                File.Delete(report);
            }
        }
    }
}
