using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Renrilio.InputAccel.RemoteAccess;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.Communication;
using Xunit;

// RemoteAccessServer is one per process, so tests that open one must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renrilio.Tests
{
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
    }
}
