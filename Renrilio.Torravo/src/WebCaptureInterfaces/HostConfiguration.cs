using System;
using System.IO;
using System.Xml.Serialization;

namespace Renrilio.Torravo.WebCaptureInterfaces
{
	/// <summary>
	/// Settings of the service and of its toolkit hosts, kept as a plain XML file (host.config) beside the assemblies.
	/// </summary>
	public class HostConfiguration
	{
		public bool Enabled { get; set; }
		public string Url { get; set; }
		public bool AllowCustomUrl { get; set; }
		public string RemoteUsersGroup { get; set; }
		public bool MultisessionEnabled { get; set; }
		public string AllowedOrigins { get; set; }
		public bool AllowFileURL { get; set; }
		public bool FirefoxSupportEnabled { get; set; } = true;
		public bool RemoteSessionDialogSuppress { get; set; }
		public bool PreImprinterEnabled { get; set; }
		public bool PostImprinterEnabled { get; set; }

		public static string GetConfigurationFilePath()
		{
			return Path.Combine(Path.GetDirectoryName(typeof(HostConfiguration).Assembly.Location), "host.config");
		}

		/// <summary>
		/// A relative path is taken from the folder of GetConfigurationFilePath(). On any error the defaults
		/// are returned and the error is given in exc.
		/// </summary>
		public static HostConfiguration LoadFromFile(string path, out Exception exc)
		{
			exc = null;
			try
			{
				using (FileStream stream = File.OpenRead(Path.Combine(Path.GetDirectoryName(GetConfigurationFilePath()), path)))
					return (HostConfiguration)new XmlSerializer(typeof(HostConfiguration)).Deserialize(stream);
			}
			catch (Exception e)
			{
				exc = e;
				return new HostConfiguration();
			}
		}

		public void SaveToFile(string path)
		{
			using (FileStream stream = File.Create(path))
				new XmlSerializer(typeof(HostConfiguration)).Serialize(stream, this);
		}
	}
}
