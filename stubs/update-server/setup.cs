// Stand-in for the toolkit installer: records that it was started, with its arguments, in renrilio-setup.log in the temp folder.
using System;
using System.IO;

static class Setup
{
	static void Main(string[] args)
	{
		File.AppendAllText(Path.Combine(Path.GetTempPath(), "renrilio-setup.log"),
			string.Format("{0:s} setup started from {1} {2}\n", DateTime.Now, AppDomain.CurrentDomain.BaseDirectory, string.Join(" ", args)));
	}
}
