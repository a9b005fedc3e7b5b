/*
 * Starts a host process from "-name:value" arguments carrying a port, profile paths, a client URI
 * and a user SID. It points this process's profile environment variables and the toolkit root at
 * those paths, creates the toolkit instance, and then runs a message loop with no form. Any
 * exception from these steps, including from the loop, is traced and gives exit code 1.
 */
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkitHost.Properties;
using System;
using System.Windows.Forms;

namespace Renrilio.Torravo.WebToolkitHost
{
	public static class Program
	{
		private static WebToolkit.WebToolkit webToolkit;
		private static int port = 0;
		private static string appData;
		private static string localAppData;
		private static string userProfile;
		private static string homePath;
		private static string uri;
		private static string userSid;


		[STAThread]
		public static void Main()
		{
			try
			{
				ParseCommandLine();
				// A path argument that was not given stays null, and passing null deletes that
				// variable for this process.
				Environment.SetEnvironmentVariable("APPDATA", appData);
				Environment.SetEnvironmentVariable("LOCALAPPDATA", localAppData);
				Environment.SetEnvironmentVariable("USERPROFILE", userProfile);
				Environment.SetEnvironmentVariable("HOMEPATH", homePath);

				Common.SetRootDirectory(appData);

				webToolkit = WebToolkit.WebToolkit.CreateWebToolkitHostInstance(port, Properties.Settings.Default.TestMode, uri, userSid);

				// Blocks until Application.Exit is called from elsewhere.
				Application.Run();
			}
			catch (Exception ex)
			{
				// The launcher sees the failure in the exit code, and the trace tells why.
				System.Diagnostics.Trace.TraceError("WebToolkitHost failed to start: {0}", ex);
				Environment.ExitCode = 1;
			}
		}


		private static void ParseCommandLine()
		{
			foreach (var commandLineArg in Environment.GetCommandLineArgs())
			{
				// A limit of two splits only at the first colon, so "-appdata:C:\Data" yields
				// "-appdata" and "C:\Data".
				var param = commandLineArg.Split(new[] { ':' }, 2);

				// Arguments with no colon are skipped.
				if (param.Length != 2)
				{
					continue;
				}

				// Names match case-sensitively, and a repeated name keeps its last value.
				switch (param[0])
				{
					case "-port":
						// A non-numeric value throws here and ends the process through Main's
						// catch.
						port = int.Parse(param[1]);
						break;
					case "-launchedByClient":
						uri = param[1];
						break;
					case "-appdata":
						appData = param[1];
						break;
					case "-localappdata":
						localAppData = param[1];
						break;
					case "-userprofile":
						userProfile = param[1];
						break;
					case "-homepath":
						homePath = param[1];
						break;
					case "-userSid":
						userSid = param[1];
						break;
				}
			}

			// Zero means no -port argument was given; the exception ends the process through
			// Main's catch.
			if (port == 0)
			{
				throw new ArgumentException("Invalid port number specified on command line.");
			}
		}
	}
}
