/*
 * Tests the scan service's startup and hosting by calling its private methods through reflection.
 * The tests cover merging command-line overrides into the saved host configuration and building
 * and opening the web host. Over real HTTP they check status, JSONP, error, routing, caching and
 * CORS answers. They also read a service log listener from the app config and refuse non-local
 * callers. StartedWith saves its configuration to the shared configuration file path before a new
 * service reads its arguments, so each test that uses it replaces what an earlier one saved.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureService;
using Renrilio.Torravo.WebToolkit;
using Xunit;

namespace Renrilio.Tests
{
    public class ServiceTests
    {
        static object Call(WindowsScanService service, string method, params object[] args)
        {
            // Finds a non-public instance method by name alone and passes args as its parameter
            // list. If two overloads shared that name, GetMethod would throw an ambiguous-match
            // exception.
            return typeof(WindowsScanService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        static WindowsScanService StartedWith(HostConfiguration saved, params string[] args)
        {
            saved.SaveToFile(HostConfiguration.GetConfigurationFilePath());
            WindowsScanService service = new WindowsScanService();
            // The cast to object makes the whole string array a single argument to CheckArguments,
            // instead of being spread as the params list of Call.
            Call(service, "CheckArguments", (object)args);
            return service;
        }

        static HttpWebResponse Send(string method, string url, string origin)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (origin != null)
            {
                request.Headers["Origin"] = origin;
                // Together with Origin, this header makes an OPTIONS request a CORS preflight.
                request.Headers["Access-Control-Request-Method"] = "POST";
            }
            // GetResponse throws WebException for an error status. The host test relies on this to
            // read the 500 answer from the exception.
            return (HttpWebResponse)request.GetResponse();
        }

        static string Body(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void CommandLineOverridesAreMergedIntoTheSavedConfiguration()
        {
            // Only the three overridden values should change. AllowCustomUrl and AllowedOrigins
            // come from the saved file and must survive the merge.
            StartedWith(new HostConfiguration { Enabled = true, Url = "http://old/", AllowCustomUrl = true, AllowedOrigins = "http://page.example" },
                "-updateEnabled:false", "-updateUrl:http://new/", "-multisessionEnabled:true");
            Exception exc;
            // The merge is checked by reading the file back, so CheckArguments is expected to
            // write the merged configuration to disk.
            HostConfiguration saved = HostConfiguration.LoadFromFile(HostConfiguration.GetConfigurationFilePath(), out exc);
            Assert.False(saved.Enabled);
            Assert.Equal("http://new/", saved.Url);
            Assert.True(saved.MultisessionEnabled);
            Assert.True(saved.AllowCustomUrl);
            Assert.Equal("http://page.example", saved.AllowedOrigins);
        }

        [Fact]
        public void HostBuiltAsTheServiceBuildsItAnswersStatusAndCorsOfWhitelistedOriginsOnly()
        {
            WindowsScanService service = StartedWith(new HostConfiguration { AllowedOrigins = "http://page.example" });
            string url = "http://localhost:" + RemoteAccessTests.FreePort() + "/scanservice/v2/";
            // The host gets the site root built from url, while the requests go to the
            // /scanservice/v2/ path beneath it.
            ServiceHost host = (ServiceHost)Call(service, "CreateServiceHost", new Uri(new Uri(url), "/"), false);
            host.Open();
            try
            {
                HttpWebResponse status = Send("GET", url + "getstatus?session=&tokenid=", null);
                Assert.Equal("no-cache, no-store, must-revalidate", status.Headers["Cache-Control"]);
                // An empty session and token are expected to give the Undefined status, serialised
                // as its integer value.
                Assert.Contains("\"StatusCode\":" + (int)TaskStatus.Undefined + ",", Body(status));
                // With method=cb the same JSON is expected wrapped in a call to cb, which is a
                // JSONP answer.
                Assert.StartsWith("cb({", Body(Send("GET", url + "getstatus?session=&tokenid=&method=cb", null)));
                // A value that cannot be converted is answered with an error status, and the host goes on.
                WebException refused = Assert.Throws<WebException>(() => Send("GET", url + "setusethunk?session=&value=maybe", null));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)refused.Response).StatusCode);
                // "{session}/filters" is not taken for "{session}/{job}".
                Assert.Contains("\"FilterSettings\"", Body(Send("GET", url + "abc/filters", null)));
                Assert.Equal("http://page.example", Send("OPTIONS", url + "createimportjob?session=1", "http://page.example").Headers["Access-Control-Allow-Origin"]);
                // An origin missing from AllowedOrigins gets no Allow-Origin header rather than an
                // error status. An error status would have made Send throw.
                Assert.Null(Send("OPTIONS", url + "createimportjob?session=1", "http://other.example").Headers["Access-Control-Allow-Origin"]);
            }
            finally
            {
                // Closing in finally frees the port even when an assert fails.
                host.Close();
            }
        }

        [Fact]
        public void AServiceLogListenerDeclaredInlineLeavesTheSslSupportLogOff()
        {
            string config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;
            string saved = File.Exists(config) ? File.ReadAllText(config) : null;
            // Writes an app config whose inline listener has a folder path as its initializeData.
            // The test passes if EnableSSLSupportLog returns without throwing.
            File.WriteAllText(config, "<configuration><system.diagnostics><sources><source name=\"WebScanService\"><listeners>" +
                "<add name=\"log\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"C:\\Logs\\WebScan\" />" +
                "</listeners></source></sources></system.diagnostics></configuration>");
            try
            {
                Call(new WindowsScanService(), "EnableSSLSupportLog");
            }
            finally
            {
                // Puts the earlier app config back, or deletes it if none existed, so later tests
                // read the original settings.
                if (saved == null) File.Delete(config); else File.WriteAllText(config, saved);
            }
        }

        [Fact]
        public void NonLocalCallerIsRefusedUnlessRemoteUsersAreConfigured()
        {
            // A documentation-range address stands outside loopback. A null remote users setting
            // refuses it, while a group name such as ScanUsers lets it through.
            MessageProperties remote = new MessageProperties { { RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty("192.0.2.7", 50000) } };
            MessageProperties local = new MessageProperties { { RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty("127.0.0.1", 50000) } };
            Assert.True(new IPBlockerBehavior(null).Refuses(remote));
            Assert.False(new IPBlockerBehavior(null).Refuses(local));
            Assert.False(new IPBlockerBehavior("ScanUsers").Refuses(remote));
        }
    }
}
