/*
 * Turns service start arguments into override values: each argument loses its leading dashes or
 * slashes, is split once at its first colon, and its name is matched in any case.
 */
using System;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Service start arguments that override the stored host configuration, given as
   /// -name:value (for example -updateEnabled:false -remoteUsersGroup:ScanUsers), names in any
   /// case. -testMode alone means -testMode:true. An argument not given stays null.
   /// </summary>
   class CommandLineArgs
   {
      public CommandLineArgs(string[] args)
      {
         foreach (string arg in args ?? new string[0])
         {
            // The split limit of two keeps later colons in the value, so
            // "/remoteUsersGroup:Scan:Users" gives the name "remoteUsersGroup" and the value
            // "Scan:Users".
            string[] pair = arg.TrimStart('-', '/').Split(new[] { ':' }, 2);
            string value = pair.Length > 1 ? pair[1] : null;
            // Unknown names are skipped, and a repeated name keeps its last value.
            switch (pair[0].ToLowerInvariant())
            {
               case "testmode":
                  TestMode = value == null || bool.Parse(value);
                  break;
               case "updateenabled":
                  // With no value or a non-boolean one, bool.Parse throws and the exception leaves
                  // the constructor.
                  UpdateEnabled = bool.Parse(value);
                  break;
               case "updateurl":
                  UpdateUrl = value;
                  break;
               case "allowcustomupdateurl":
                  AllowCustomUpdateUrl = bool.Parse(value);
                  break;
               case "remoteusersgroup":
                  RemoteUsersGroup = value;
                  break;
               case "multisessionenabled":
                  MultisessionEnabled = bool.Parse(value);
                  break;
            }
         }
      }

      /// <summary>
      /// Unlike the other switches, TestMode is a plain bool, so leaving it out gives false rather
      /// than null.
      /// </summary>
      public bool TestMode { get; private set; }
      public bool? UpdateEnabled { get; private set; }
      public string UpdateUrl { get; private set; }
      public bool? AllowCustomUpdateUrl { get; private set; }
      public string RemoteUsersGroup { get; private set; }
      public bool? MultisessionEnabled { get; private set; }
   }
}
