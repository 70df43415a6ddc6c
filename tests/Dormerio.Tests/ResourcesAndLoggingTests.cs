/*
 * Checks three helpers: a resource string is read and is not empty, console logging writes a
 * marker and the level name before the text, and GetInnerExceptions walks a nested exception tree
 * with a depth for each node. Console output goes to a StringWriter and is put back in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using Dormerio.Helper.PrettyException;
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

            // The second Log call, with an empty message, adds nothing, so the whole output is one
            // line: the marker, the level, the text and a newline.
            Assert.Equal("#L#Error" + text + Environment.NewLine, output.ToString());

            var chain = new AggregateException(new Exception("a", new Exception("b", new Exception("c"))), new Exception("d"));
            // By default the root comes first at depth 0, then "d" at depth 1 ahead of "a", then
            // a's chain at depths 2 and 3.
            Assert.Equal(new[] { "0 " + chain.Message, "1 d", "1 a", "2 b", "3 c" },
                chain.GetInnerExceptions().Select(e => e.Item2 + " " + e.Item1.Message));
            // Passing false leaves out the root and keeps the same order.
            Assert.Equal(new[] { "d", "a", "b", "c" }, chain.GetInnerExceptions(false).Select(e => e.Item1.Message));
        }
    }
}
