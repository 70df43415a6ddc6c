/*
 * Starts detection against a window handle and calls the continuation on completion.
 */
namespace Dormerio.Contracts
{
   using System;
   using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

   public interface IDetectionService
   {
      void RunDetection(IntPtr wnd, Action<object, DetectCompleteEventArgs> continueWith);
   }
}
