using System;
using System.IO;
using System.Linq;
using System.Xml;
using iedigest;
using Xunit;

// The program keeps its state in static classes, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iedigest.Tests
{
	/// <summary>
	/// Runs the program's start as the command line does, each time in a new folder.
	/// </summary>
	public static class Start
	{
		/// <summary>
		/// Fresh settings with every collector on but the File Information, which starts the browser,
		/// and no browser process from an earlier run.
		/// </summary>
		public static void Settings(bool FileInformation = false)
		{
			Program.ProcessID = null;
			Globals.AppSettings = new Settings();
			Globals.AppSettings.Collectors.FileInformation = FileInformation;
			Globals.AppSettings.General.ProcessWait = 1;
		}

		public static string Run(params string[] args)
		{
			string folder = Path.Combine(Path.GetTempPath(), "iedigest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string current = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(folder);
			try
			{
				Assert.Equal(0, Program.Main(args));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
			return folder;
		}

		public static string ReportFile(string folder, string pattern = "IEDigest_*.XML")
		{
			return Directory.GetFiles(folder, pattern).Single();
		}

		public static XmlDocument Load(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc;
		}

		public static string[] Values(XmlNode node, string xpath)
		{
			return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToArray();
		}
	}
}
