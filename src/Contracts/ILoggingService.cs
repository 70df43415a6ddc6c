/*
 * Logging contract. The first Log overload fills methodName with the caller's name through
 * CallerMemberName, the second takes the calling method explicitly, and both default the marker to
 * #L#.
 */
namespace Dormerio.Contracts
{
   using System.Reflection;
   using System.Runtime.CompilerServices;
   using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

   public interface ILoggingService
   {
      void LogContent(object obj, string name = "");
      void Log(LogLevel level, string message, string marker = "#L#", [CallerMemberName]string methodName = null);
      void Log(LogLevel level, MethodBase caller, string message, string marker = "#L#");
   }
}
