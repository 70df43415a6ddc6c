using System;
using System.IO;
using Dormerio.Properties;
using Dormerio.Services;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Dormerio.Tests
{
    public class ResourcesAndLoggingTests
    {
        [Fact]
        public void ResourceTextIsReadAndLoggedWithMarkerAndLevel()
        {
            var text = Resources.Error_NoPreviousDormerio;
            Assert.False(string.IsNullOrEmpty(text));

            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new LoggingService.ConsoleLogging().Log(LogLevel.Error, text);
                new LoggingService.ConsoleLogging().Log(LogLevel.Error, string.Empty);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("#L#Error" + text + Environment.NewLine, output.ToString());
        }
    }
}
