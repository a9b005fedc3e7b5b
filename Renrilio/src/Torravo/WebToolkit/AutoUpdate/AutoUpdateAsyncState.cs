using System;

namespace Renrilio.Torravo.WebToolkit.AutoUpdate
{
   /// <summary>
   /// State of a PrepareUpdate token: download progress, the downloaded setup file and the error of a failed preparation.
   /// </summary>
   internal class AutoUpdateAsyncState : Session.AsyncState
   {
      /// <summary>
      /// Download progress in percent.
      /// </summary>
      public int Progress { get; set; }

      /// <summary>
      /// The error; set before the status turns to Error.
      /// </summary>
      public Exception Error { get; set; }

      /// <summary>
      /// Path of the downloaded and verified setup file.
      /// </summary>
      public string SetupFile { get; set; }
   }
}
