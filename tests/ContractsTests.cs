using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using Renrilio.InputAccel.RemoteAccess;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.Comunication;
using Renrilio.Torravo.WebToolkit.Json;
using Xunit;

// RemoteAccessServer is one per process, so tests that open one must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renrilio.Tests
{
    [ServiceContract]
    public interface IJsonpDouble
    {
        [OperationContract, JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "result?session={session}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        Result GetResult(string session);

        [OperationContract]
        [WebGet(UriTemplate = "raw")]
        Stream GetRaw();
    }

    public class JsonpDouble : IJsonpDouble
    {
        public Result GetResult(string session) { return new Result { SessionID = session, Version = "1" }; }
        public Stream GetRaw() { return new MemoryStream(new byte[] { 1, 2, 3 }); }
    }

    public class ContractsTests
    {
        private sealed class ScanServiceDouble : RealProxy
        {
            public ScanServiceDouble() : base(typeof(IScanService)) { }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                if (call.MethodName == "EndSession")
                    return new ReturnMessage(new Result { SessionID = (string)call.InArgs[0] }, null, 0, null, call);
                throw new InvalidOperationException("no scanner");
            }
        }

        [Fact]
        public void HostConfigurationIsReadBackAndDefaultsWhenMissing()
        {
            string path = Path.GetTempFileName();
            new HostConfiguration { Url = "http://localhost/u", RemoteUsersGroup = "g", PostImprinterEnabled = true, FirefoxSupportEnabled = false }.SaveToFile(path);
            Exception exc;
            HostConfiguration read = HostConfiguration.LoadFromFile(path, out exc);
            Assert.Null(exc);
            Assert.Equal("http://localhost/u", read.Url);
            Assert.Equal("g", read.RemoteUsersGroup);
            Assert.True(read.PostImprinterEnabled);
            Assert.False(read.FirefoxSupportEnabled);
            File.Delete(path);

            HostConfiguration defaults = HostConfiguration.LoadFromFile(path, out exc);
            Assert.IsType<FileNotFoundException>(exc);
            Assert.True(defaults.FirefoxSupportEnabled);
            Assert.Null(defaults.Url);
        }

        [Fact]
        public void ErrorCodeGivesItsMessage()
        {
            Assert.Equal("Paper jam is detected.", new ISISWebException(ISISWebErrorCode.PaperJamError).Message);
            Assert.Equal("Invalid argument.", ISISWebException.GetErrorDescription(ISISWebErrorCode.InvalidArgument));
        }

        [Fact]
        public void WebToolkitServerHandsCallsToTheServiceAndItsResultsBack()
        {
            int port = RemoteAccessTests.FreePort();
            string uri = "net.pipe://localhost/Renrilio.InputAccel.Core.RemoteAccessServer1_contracts";
            new WebToolkitServer(port, (IScanService)new ScanServiceDouble().GetTransparentProxy(), uri);
            RemoteAccessClient.ChannelType = ChannelType.NamedPipe;
            try
            {
                using (IRemoteAccessClient remote = RemoteAccessClient.LaunchAndConnect(uri, "/bin/true", "host.exe", port,
                    WebToolkitClient.GetKnownTypes(), "test", "/tmp", 0, 0, 10, 10, 10, true, null))
                {
                    WebToolkitClient client = (WebToolkitClient)Activator.CreateInstance(typeof(WebToolkitClient),
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { remote }, null);
                    Assert.Equal("s1", client.EndSession("s1").SessionID);
                    RemoteCallFailedException e = Assert.Throws<RemoteCallFailedException>(() => client.GetStatus("s1", "t1"));
                    Assert.Equal("no scanner", e.TargetExceptionMessage);
                }
            }
            finally
            {
                ((IDisposable)typeof(RemoteAccessServer).GetField("_remoteAccessServer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Dispose();
            }
        }

        [Fact]
        public void JsonReplyIsWrappedOnlyWhenACallbackIsAsked()
        {
            Uri baseAddress = new Uri("http://localhost:" + RemoteAccessTests.FreePort() + "/");
            using (ServiceHost host = new ServiceHost(typeof(JsonpDouble), baseAddress))
            {
                host.AddServiceEndpoint(typeof(IJsonpDouble), new CustomBinding(new JSONPBindingElement(),
                    new HttpTransportBindingElement { ManualAddressing = true }), "scanservice/v2").Behaviors.Add(new WebHttpBehavior());
                host.Open();
                using (WebClient web = new WebClient())
                {
                    string plain = web.DownloadString(baseAddress + "scanservice/v2/result?session=s1");
                    Assert.StartsWith("{", plain);
                    Assert.Contains("\"SessionID\":\"s1\"", plain);
                    Assert.Contains("application/json", web.ResponseHeaders["Content-Type"]);

                    Assert.Equal("cb(" + plain + ");", web.DownloadString(baseAddress + "scanservice/v2/result?session=s1&method=cb"));
                    Assert.Contains("application/javascript", web.ResponseHeaders["Content-Type"]);

                    Assert.Equal(new byte[] { 1, 2, 3 }, web.DownloadData(baseAddress + "scanservice/v2/raw?method=cb"));
                }
            }
        }
    }
}
