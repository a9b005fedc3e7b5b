using System;
using System.IO;

namespace Renrilio.Torravo.WebToolkit
{
    internal class SessionHelper
    {
        /// <summary>
        /// Deletes the webtoolkit folder and anything in it. 
        /// </summary>
        public static void DeleteAllSessionStorage()
        {
            // Only subfolders are removed, never the root folder or files lying directly in it;
            // the length check rejects short resolved paths such as a drive root.
            string name = Path.GetFullPath(Common.GetSessionStorageDirectory());
            // We don't want to delete something wrong
            if (name.Length > 20 /*key*/)
            {
                // Enumerate each subfolder and delete it recursively
                System.IO.DirectoryInfo dir = new DirectoryInfo(name);
                DirectoryInfo[] direcs = dir.GetDirectories();
                // Each folder is deleted on its own so that one locked folder is traced and
                // skipped without stopping the rest.
                foreach (DirectoryInfo childDir in direcs)
                {
                    try
                    {
                        Directory.Delete(childDir.FullName, true /*recursive*/);
                    }
                    catch (IOException ex)
                    {
                        WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, ex.ToString());                        
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a specific session folder and anything in it. 
        /// </summary>
        /// <param name="sessionID"></param>
        public static void DeleteSessionStorage(string sessionID)
        {
            // Ids of 8 characters or fewer are ignored, and null is ignored as well, so nothing is
            // deleted for them.
            if (sessionID != null && sessionID.Length > 8)
            {
                string name = Path.GetFullPath(Common.GetSessionStorageDirectory(sessionID));
                // The path and the id are both upper-cased so that the containment check ignores
                // case.
                name = name.ToUpper();    // comparisons are in upper case

                // We don't want to delete something wrong
                if (name.Length > 20 /*key*/ && name.Contains(sessionID.ToUpper()))
                {
                    try
                    {
                        // Runs only when the resolved path actually contains the session id, so a
                        // path resolved from an unexpected id is left alone.
                        Directory.Delete(Path.GetFullPath(Common.GetSessionStorageDirectory(sessionID)), true /*recursive*/);
                    }
                    catch (IOException ex)
                    {
                        WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new session ID
        /// </summary>
        /// <returns>new session id</returns>
        public static string CreateNewSessionID()
        {
            return Common.CreateDashlessGUID();
        }

        /// <summary>
        /// Creates a new job ID inside a specific session
        /// </summary>
        /// <param name="session"></param>
        /// <param name="jobid"></param>
        /// <returns></returns>
        public static string CreateNewJobID(string session, int jobid)
        {
            // Gives "<session>_<jobid>"; GetSessionIDFromJobID depends on the session part coming
            // first.
            return session + "_" + jobid;
        }

        /// <summary>
        /// Extracts the session ID from a job ID
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public static string GetSessionIDFromJobID(string job)
        {
            if (string.IsNullOrEmpty(job))
            {
                return null;
            }
            try
            {
                // Takes the first 32 characters, which assumes a dashless GUID session id (32 hex
                // digits); shorter input throws and returns null.
                return job.Substring(0, 32);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new Token ID
        /// </summary>
        /// <returns>New token id</returns>
        public static string CreateTokenID()
        {
            return Common.CreateDashlessGUID();
        }
    }
}
