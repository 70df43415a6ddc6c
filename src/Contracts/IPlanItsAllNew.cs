/*
 * Provides what is needed to produce ItsAllNew content: a target path inside the modified package,
 * a temporary file written first, and key-value setup data from the current setup and from the
 * previous installation.
 */
namespace Dormerio.Contracts
{
   using System.Collections.Generic;
   using System.IO;

   /// <summary>
   /// The setup dictionaries are read-only, so implementations hold the collected values fixed
   /// while WriteItsAllNew writes them.
   /// </summary>
   public interface IPlanItsAllNew
   {
      /// <summary>
      /// Full name of the modified package including the ItsAllNew.txt file
      /// </summary>
      string CalcFullNameOfItsAllNew { get;}

      /// <summary>
      /// Full name of a file to which we initially wrote the ItsAllNew content
      /// </summary>
      string CalcFullNameOfTemporary { get;}

      /// <summary>
      /// The setup info collected from the current setup
      /// </summary>
      IReadOnlyDictionary<string, string> Setup { get;}

      /// <summary>
      /// The setup info collected from the detected previous Dormerio installation
      /// </summary>
      IReadOnlyDictionary<string, string> PreviousDormerio { get; }

      /// <summary>
      /// Writes the ItsAllNew.txt content using the given stream w
      /// </summary>
      /// <param name="sw">A valid textwriter</param>
      /// <param name="logging">A valid ILoggingService</param>
      void WriteItsAllNew(TextWriter sw, ILoggingService logging);
   }
}
