using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit;
using Xunit;

namespace Renrilio.Tests
{
    /// <summary>
    /// The update server stand-in (stubs/update-server/serve.sh) on a free port; bad/ offers the setup with a wrong checksum.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        readonly Process server;
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string Url;

        public UpdateServer()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/update-server/serve.sh");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://localhost:" + port + "/";
            server = Process.Start(new ProcessStartInfo("sh", $"\"{script}\" {port} \"{folder}\"") { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try { new WebClient().DownloadString(Url + "checksum.json"); break; }
                catch (WebException) when (i < 100) { Thread.Sleep(200); }
            }
            Directory.CreateDirectory(Path.Combine(folder, "bad"));
            foreach (string file in new[] { "setup.exe", "version.json" })
                File.Copy(Path.Combine(folder, file), Path.Combine(folder, "bad", file));
            File.WriteAllText(Path.Combine(folder, "bad", "checksum.json"), "{\"Checksum\":\"00\"}");
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The toolkit as the host makes it: the shared instance, with a host configuration.
    /// </summary>
    public class HostedToolkit : WebToolkit
    {
        HostedToolkit(HostConfiguration configuration) : base(true, configuration, "S-1-5-21-1") { }

        public static WebToolkit Create(HostConfiguration configuration)
        {
            WebToolkit toolkit = new HostedToolkit(configuration);
            typeof(WebToolkit).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, toolkit);
            return toolkit;
        }
    }

    public class AutoUpdateTests : IClassFixture<UpdateServer>
    {
        readonly UpdateServer server;

        public AutoUpdateTests(UpdateServer server)
        {
            this.server = server;
        }

        static string NewSession(WebToolkit toolkit)
        {
            return toolkit.CreateSession("", "tests", true, "en-US", 0, "", WarnOption.NoDisableOption, false).SessionID;
        }

        static StatusResult WaitFor(WebToolkit toolkit, string session, string token)
        {
            StatusResult status = toolkit.GetStatus(session, token);
            for (int i = 0; i < 100 && status.StatusCode == TaskStatus.InProgress; i++, Thread.Sleep(100))
                status = toolkit.GetStatus(session, token);
            return status;
        }

        [Fact]
        public void AnUpdateIsCheckedDownloadedAndStarted()
        {
            WebToolkit toolkit = HostedToolkit.Create(new HostConfiguration { Enabled = true, Url = server.Url });
            string session = NewSession(toolkit);
            CheckUpdateResult check = toolkit.CheckUpdate(session, new UpdateSettings());
            Assert.True(check.UpdateAvailable);
            Assert.Equal("99.0.0.0", check.NewVersion);

            string token = toolkit.PrepareUpdate(session, new UpdateSettings()).TokenID;
            PrepareUpdateResult prepared = (PrepareUpdateResult)WaitFor(toolkit, session, token);
            Assert.Equal(TaskStatus.Completed, prepared.StatusCode);
            Assert.Equal(100, prepared.Progress);

            string log = Path.Combine(Path.GetTempPath(), "renrilio-setup.log");
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.Equal(0, toolkit.StartUpdate(session, new StartUpdateSettings { TokenID = token }).Status);
            Assert.Equal((int)ISISWebErrorCode.SessionInvalidError, toolkit.GetStatus(session, token).Status);
            for (int i = 0; i < 100 && !(File.Exists(log) && new FileInfo(log).Length > logged); i++)
                Thread.Sleep(100);
            Assert.True(new FileInfo(log).Length > logged);
        }

        [Fact]
        public void DisabledUpdatesAreRefused()
        {
            WebToolkit toolkit = HostedToolkit.Create(new HostConfiguration { Enabled = false, Url = server.Url });
            Assert.Equal((int)ISISWebErrorCode.AutoUpdateDisabled, toolkit.PrepareUpdate(NewSession(toolkit), new UpdateSettings()).Status);
        }

        [Fact]
        public void AWrongChecksumFailsThePreparation()
        {
            WebToolkit toolkit = HostedToolkit.Create(new HostConfiguration { Enabled = true, Url = server.Url, AllowCustomUrl = true });
            string session = NewSession(toolkit);
            string token = toolkit.PrepareUpdate(session, new UpdateSettings { Url = server.Url + "bad/" }).TokenID;
            Assert.Equal(TaskStatus.Error, WaitFor(toolkit, session, token).StatusCode);
            Assert.NotEqual(0, toolkit.StartUpdate(session, new StartUpdateSettings { TokenID = token }).Status);
        }
    }
}
