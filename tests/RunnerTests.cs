using System.Diagnostics;
using System.IO;
using Xunit;

namespace Renrilio.Tests
{
    public class RunnerTests
    {
        private static string RunRunner(string arguments)
        {
            string runner = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Renrilio.Torravo.WebCaptureRunner.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + runner + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void RunnerRefusesAStartWithoutParentId()
        {
            string output = RunRunner("Renrilio.Torravo.WebCaptureRunner.exe -port:1");
            Assert.Contains("Missing -parentID", output);
            Assert.DoesNotContain("starts host", output);
        }

        [Fact]
        public void RunnerRefusesAParentOfAnotherName()
        {
            string output = RunRunner("Renrilio.Torravo.WebCaptureRunner.exe -parentid:" + Process.GetCurrentProcess().Id);
            Assert.Contains("started by unknown host", output);
            Assert.DoesNotContain("starts host", output);
        }
    }
}
