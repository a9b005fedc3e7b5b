using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.AutoUpdate;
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

    public class AutoUpdateTests : IClassFixture<UpdateServer>
    {
        readonly UpdateServer server;

        public AutoUpdateTests(UpdateServer server)
        {
            this.server = server;
        }

        static Session NewSession(HostConfiguration configuration)
        {
            return new Session("en-US", 0, true, "S-1-5-21-1", string.Empty, WarnOption.NoDisableOption, configuration);
        }

        static AutoUpdateAsyncState WaitFor(Session session, string token)
        {
            var state = (AutoUpdateAsyncState)session.GetAsyncState(token);
            for (int i = 0; i < 100 && state.TaskStatus == TaskStatus.InProgress; i++)
                Thread.Sleep(100);
            return state;
        }

        [Fact]
        public void AnUpdateIsCheckedDownloadedAndStarted()
        {
            Session session = NewSession(new HostConfiguration { Enabled = true, Url = server.Url });
            CheckUpdateResult check = session.CheckUpdate(new UpdateSettings());
            Assert.True(check.UpdateAvailable);
            Assert.Equal("99.0.0.0", check.NewVersion);

            string token = session.PrepareUpdate(new UpdateSettings()).TokenID;
            AutoUpdateAsyncState state = WaitFor(session, token);
            Assert.Equal(TaskStatus.Completed, state.TaskStatus);
            Assert.Equal(100, state.Progress);

            string log = Path.Combine(Path.GetTempPath(), "renrilio-setup.log");
            bool closed = false;
            Assert.Equal(0, session.StartUpdate(new StartUpdateSettings { TokenID = token }, () => closed = true).Status);
            Assert.True(closed);
            string folder = Path.GetDirectoryName(state.SetupFile);
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(folder)); i++)
                Thread.Sleep(100);
            Assert.Contains(folder, File.ReadAllText(log));
        }

        [Fact]
        public void DisabledUpdatesAreRefused()
        {
            Session session = NewSession(new HostConfiguration { Enabled = false, Url = server.Url });
            Assert.Equal(ISISWebErrorCode.AutoUpdateDisabled,
                         Assert.Throws<ISISWebException>(() => session.PrepareUpdate(new UpdateSettings())).ErrorCode);
        }

        [Fact]
        public void AWrongChecksumFailsThePreparation()
        {
            Session session = NewSession(new HostConfiguration { Enabled = true, Url = server.Url, AllowCustomUrl = true });
            string token = session.PrepareUpdate(new UpdateSettings { Url = server.Url + "bad/" }).TokenID;
            AutoUpdateAsyncState state = WaitFor(session, token);
            Assert.Equal(TaskStatus.Error, state.TaskStatus);
            Assert.IsType<InvalidDataException>(state.Error);
            Assert.Throws<InvalidOperationException>(() => session.StartUpdate(new StartUpdateSettings { TokenID = token }, () => { }));
        }
    }
}
