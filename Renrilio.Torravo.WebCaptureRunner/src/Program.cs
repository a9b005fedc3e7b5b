/*
 * Launches a host executable only when this runner was started by a process with an expected name,
 * passing the host its arguments plus the caller's user folders. Main first has
 * ValidateHostProcess check the -parentid: process and strip that argument. It then resolves the
 * host path from the second remaining argument against the runner's own folder, appends four
 * folder switches and starts the host without waiting. Any failure is caught in Main and only
 * traced, so no host is started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Renrilio.Torravo.WebCaptureRunner
{
    class Program
    {
        [STAThread]
        public static void Main()
        {
            try
            {

                Trace.TraceInformation("WebCaptureRunner started with command line {0}", Environment.CommandLine);

                var assembly = typeof(Program).Assembly.GetName();
                Trace.TraceInformation("The version of the {0} is: {1}", assembly.Name, assembly.Version);

                // Element 0 is the runner's own path; with fewer than two remaining elements,
                // args[1] below throws and Main's catch logs it.
                string[] args = ValidateHostProcess(Environment.GetCommandLineArgs()).ToArray();

                // The joined string still contains the runner's path and the host path ahead of the
                // folder arguments; each is quoted, so a path with a space stays one argument.
                string argStr = string.Join(" ", args.Select(x => "\"" + x + "\""));

                string baseDir = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // The trailing separator keeps a sibling folder such as C:\app2 from passing a
                // prefix check against C:\app.
                string baseDirPrefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
                string hostPath = Path.GetFullPath(Path.Combine(baseDir, args[1]));
                // GetFullPath has already resolved "..", so with baseDir C:\app an args[1] of
                // ..\x.exe becomes C:\x.exe and fails the prefix test.
                if( !hostPath.StartsWith(baseDirPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(hostPath) || ! Path.IsPathRooted(hostPath))
                {
                    throw new Exception( "WebCaptureRunner: WebToolkitHost file path " + hostPath + " is invalid.");
                }

                //Update parameters for WebCaptureRunner
                string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localappdataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // If a variable is unset, string.Format writes the null as an empty value between
                // the quotes.
                string userprofilePath = Environment.GetEnvironmentVariable("USERPROFILE");
                string homepathPath = Environment.GetEnvironmentVariable("HOMEPATH");

                argStr += string.Format(" -appdata:\"{0}\"", appdataPath);
                argStr += string.Format(" -localappdata:\"{0}\"", localappdataPath);
                argStr += string.Format(" -userprofile:\"{0}\"", userprofilePath);
                argStr += string.Format(" -homepath:\"{0}\"", homepathPath);

                ProcessStartInfo paramsInfo = new ProcessStartInfo(hostPath, argStr);

                Trace.TraceInformation("WebCaptureRunner starts host {0} with arguments {1}", hostPath, argStr);
                // The new process is not awaited; Main returns right after starting it.
                Process.Start(paramsInfo);
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("Error occured {0}", ex.ToString());
            }
        }

        static IEnumerable<string> ValidateHostProcess(IEnumerable<string> args)
        {
            // Validate started by valid host
            // Get host process id from  -parentid: argument
            string parentArg = args.Where(x => x.ToLower().StartsWith("-parentid:")).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(parentArg))
            {
                throw new Exception("WebCaptureRunner [Fatal]: Missing -parentID: argument.");
            }
            int parentProcessID = 0;
            // "-parentid:1234" splits to "1234"; "-parentid:" yields an empty part, so TryParse
            // fails and this throws.
            if (!int.TryParse(parentArg.Split(':')[1], out parentProcessID))
            {
                throw new Exception("WebCaptureRunner [Fatal]: Invalid -parentID");
            }

            // Throws ArgumentException when no process has that id, which Main's catch logs.
            Process process = Process.GetProcessById(parentProcessID);

            Trace.TraceInformation(string.Format("WebCaptureRunner started by: ({0}) {1}", parentProcessID, process.ProcessName));
            //Validate host
            string validName = string.Empty;
            // The expected parent name depends on this runner's bitness, not on the parent's.
            if (Environment.Is64BitProcess)
            {
                validName = "alravia.pixtools.web.webcaptureservice";
            }
            else
            {
                validName = "renrilio.torravo.webcaptureservice";
            }

            // Exact match after lowercasing; ProcessName carries no ".exe" extension.
            if (!validName.Equals(process.ProcessName.ToLower()))
            {
                throw new Exception(string.Format("WebCaptureRunner [Fatal]: started by unknown host: ({0}) {1}", parentProcessID, process.ProcessName));
            }
            // Drops the -parentid: argument and keeps the others in order, repeated ones too, so
            // args[0] stays the runner's own path and args[1] the host path.
            return args.Where(x => x != parentArg);
        }
    }
}
