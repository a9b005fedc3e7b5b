/*
 * Starts the capture runner as a child process and checks its combined console output. A start
 * without a parent id, or from a parent with the wrong name, is expected to be refused. A start
 * from a correctly named parent is expected to forward its arguments.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Renrilio.Tests
{
    public class RunnerTests
    {
        private static readonly string Runner = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Renrilio.Torravo.WebCaptureRunner.exe");

        private static string RunRunner(string arguments, string program = "mono")
        {
            // Each "RUNNER" placeholder becomes the quoted runner path, so a path with spaces
            // stays one argument. The program defaults to mono, and the last test passes a renamed
            // shell instead.
            ProcessStartInfo info = new ProcessStartInfo(program, arguments.Replace("RUNNER", "\"" + Runner + "\""));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Sends the runtime's trace output to standard output, so the runner's trace messages
            // end up in the text the tests search.
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            using (Process p = Process.Start(info))
            {
                // Output and error are joined into one string, so an assert need not know which
                // stream a message went to. Both are read before WaitForExit.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void RunnerRefusesAStartWithoutParentId()
        {
            string output = RunRunner("RUNNER Renrilio.Torravo.WebCaptureRunner.exe -port:1");
            Assert.Contains("Missing -parentID", output);
            Assert.DoesNotContain("starts host", output);
        }

        [Fact]
        public void RunnerRefusesAParentOfAnotherName()
        {
            // The test process's own id names a parent that exists but, as this test expects, does
            // not have the accepted name.
            string output = RunRunner("RUNNER Renrilio.Torravo.WebCaptureRunner.exe -parentid:" + Process.GetCurrentProcess().Id);
            Assert.Contains("started by unknown host", output);
            Assert.DoesNotContain("starts host", output);
        }

        [Fact]
        public void RunnerStartedByTheServiceForwardsAFolderWithASpaceAsOneArgument()
        {
            // The runner checks its parent's name: here a shell, run from a copy of the service's name.
            string service = Path.Combine(Path.GetTempPath(), "alravia.pixtools.web.webcaptureservice");
            File.Copy("/bin/sh", service, true);
            // $$ is the shell's own process id, so the runner's parent is the renamed shell. The
            // trailing "; true" keeps the shell running as a separate parent instead of replacing
            // itself with mono.
            string output = RunRunner("-c 'mono RUNNER Renrilio.Torravo.WebCaptureRunner.exe -parentid:$$ \"-userSid:a b\" -x -x; true'", service);
            Assert.Contains("starts host", output);
            // Each forwarded argument is expected quoted on its own, so "a b" stays one argument
            // and the repeated -x appears twice.
            Assert.Contains("\"-userSid:a b\" \"-x\" \"-x\"", output);
        }
    }
}
