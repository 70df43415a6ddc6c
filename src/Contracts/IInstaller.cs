/*
 * Operations the UI needs from the bootstrapper: planning an action or a layout, opening links,
 * closing the window and ending the process.
 */
namespace Dormerio.Contracts
{
   using System.Xml.Linq;
   using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
   
   public interface IInstaller
   {
      /// <summary>
      /// In Bang, this is the parsed root of BootstrapperApplicationData.xml in the working folder,
      /// and it stays null when that file is missing.
      /// </summary>
      XElement BootstrapperApplicationData{ get;}

      /// <summary>
      /// Plans Action
      /// </summary>
      /// <param name="action"><see cref="LaunchAction"/> To specify planned action</param>
      void Plan(LaunchAction action);

      /// <summary>
      /// Plans Layout
      /// </summary>
      void PlanLayout();

      /// <summary>
      /// Launch Uri
      /// </summary>
      /// <param name="uri">Uri to launch; can be http:// or file://</param>
      void LaunchUrl(string uri);

      /// <summary>
      /// Launch Uri if an internet connection is available 
      /// </summary>
      /// <param name="connectedUri">Uri of an internet connection is available</param>
      /// <param name="fallbackUri">Uri if no internet connection is awailable</param>
      void LaunchConnectedUrl(string connectedUri, string fallbackUri);

      /// <summary>
      /// Closes the UI
      /// </summary>
      void Close();

      /// <summary>
      /// Shutdown the process
      /// </summary>
      void ShutDown();
   }
}
