/*
 * Builds WPF document elements that act on a file path: a hyperlink that reveals the file in the
 * shell, a hyperlink that launches the file elevated, and a paragraph with a preset font. Each
 * link shows the file name or a resource text and carries the full path as its tooltip. Its action
 * runs only when the user clicks it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Dormerio.Helper
{
    public static class UiKit
    {

        public static System.Windows.Documents.Inline NewCallToExplorerForFilename(string filePath, bool showExplore)
        {
            FileInfo   fileInfo = new FileInfo(filePath);
            Run        run  = showExplore ? new Run(Properties.Resources.Txt_ShowExplorer + " " + fileInfo.Name) : (new Run(fileInfo.Name));
            Hyperlink  link = new Hyperlink(run) { ToolTip = filePath };
            link.Click += (p1, p2) =>
                          {
                              // The fallback runs only on a false result; an exception from either
                              // call is not caught here.
                              if (!ZipAndExplorer.ShowFileInExplorer(fileInfo)) {
                                  ZipAndExplorer.ExplorerFile(filePath);
                              }
                          };
            return link;
        }

        public static List<System.Windows.Documents.Inline> NewAdminRunOfFilename(string filePath, EventHandler exitCallback = null)
        {
            FileInfo   fileInfo = new FileInfo(filePath);
            // A three-space spacer that indents the link; the list returns it before the
            // hyperlink, so callers add both in that order.
            Run        run0 =  new Run("   ");
            Run        run1  = new Run(Properties.Resources.Txt_RunRepairScript);
            Hyperlink  link = new Hyperlink(run1) { ToolTip = filePath };
            link.Click += (p1, p2) =>
                          {
                              try {
                                  Process p = new Process();
                                  p.StartInfo.FileName        = filePath; // Current executable
                                  p.StartInfo.Verb            = "runas"; // Run as administrator
                                  // UseShellExecute must be true for the runas verb to request
                                  // elevation; declining the prompt throws, and the catch below
                                  // logs that.
                                  p.StartInfo.UseShellExecute = true;

                                  if (exitCallback != null) {
                                      // Exited is raised only with EnableRaisingEvents set, and it
                                      // comes on a thread-pool thread, not the UI thread, so a
                                      // callback that touches WPF elements has to dispatch to the
                                      // UI thread.
                                      p.EnableRaisingEvents =  true;
                                      p.Exited              += exitCallback;
                                  }
                                  p.Start();
                              }
                              catch (Exception ex) {
                                  ServiceProvider.ILoggingService.Log(LogLevel.Verbose, "Start-Process " + filePath + " " + ex.Message);
                              }
                          };
            return new List<System.Windows.Documents.Inline>() { run0, link };
        }

        public static Paragraph NewParagraph()
        {
            Paragraph paragraph = new Paragraph() { FontSize = 14, FontFamily = new FontFamily("Arial") };
            return paragraph;
        }
    }
}
