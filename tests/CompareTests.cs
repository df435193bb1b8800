/*
 * Checks the difference report end to end. A shared fixture writes one report, changes and deletes
 * registry values and keys, writes a second report, puts the first state back, and then compares
 * the two saved reports. The tests then read the difference XML, its HTML rendering, the process
 * list, the exit code for an unwritable folder, and the error output for a report that lacks its
 * registry dump. They also rerun the compare with known differences not skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using iedigest;
using Microsoft.Win32;
using Xunit;

namespace iedigest.Tests
{
	/// <summary>
	/// Two reports of registry content that differs, and their difference report.
	/// </summary>
	public class CompareFixture
	{
		private const string Main = @"Software\Microsoft\Internet Explorer\Main";
		private const string Stats = @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\{6D53EC84-6AAE-4787-AEEE-F4628F01010C}";
		private const string Cache = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\Cache";
		public string Report1, Report2, Folder, Difference;

		/// <summary>
		/// The compare runs only after the registry is put back, so it depends only on the two
		/// saved files.
		/// </summary>
		public CompareFixture()
		{
			Start.Settings();
			Report1 = Start.ReportFile(Start.Run());
			using (RegistryKey main = Registry.CurrentUser.OpenSubKey(Main, true))
			using (RegistryKey cache = Registry.LocalMachine.OpenSubKey(Cache, true))
			{
				// Each change gives the compare one kind of difference: a changed value, a value
				// only in the second report, two values the compare knows to skip, a new subkey
				// and a removed add-on key.
				main.SetValue("Start Page", "http://www.changed.example/");
				main.SetValue("OnlyInReport2", "new");
				main.SetValue("Window_Placement", new byte[] { 1, 2, 3 });
				main.SetValue("LastUpdateTime", "today");
				cache.SetValue("Persistent", 0);
				Registry.CurrentUser.CreateSubKey(Main + @"\iedigestonly2").SetValue("Only", "x");
				Registry.CurrentUser.DeleteSubKeyTree(Stats);
				Report2 = Start.ReportFile(Start.Run());

				main.SetValue("Start Page", "http://www.example.com/");
				main.DeleteValue("OnlyInReport2");
				main.SetValue("Window_Placement", new byte[] { 0x2c, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0xff, 0xff, 0xff, 0xff });
				main.DeleteValue("LastUpdateTime");
				cache.SetValue("Persistent", 1);
				Registry.CurrentUser.DeleteSubKeyTree(Main + @"\iedigestonly2");
				Registry.CurrentUser.CreateSubKey(Stats + @"\iexplore").SetValue("Count", 12);
			}
			Folder = Start.Run(Report1, Report2);
			Difference = Start.ReportFile(Folder, "IEDigest_Compare*.XML");
		}
	}

	public class CompareTests : IClassFixture<CompareFixture>
	{
		private readonly CompareFixture fixture;
		private readonly XmlDocument difference;

		public CompareTests(CompareFixture fixture)
		{
			this.fixture = fixture;
			difference = Start.Load(fixture.Difference);
		}

		private static XmlNode Collector(XmlDocument doc, string name)
		{
			// Returns the Data node of the named collector, or null when no collector has that
			// name.
			return doc.SelectSingleNode("//DataCollector[@Name='" + name + "']/Data");
		}

		[Fact]
		public void CompareWritesTheDifferencesSideBySideAndOpensThem()
		{
			Assert.Equal(fixture.Report1, difference.SelectSingleNode("//MainInfo/System1/Source").InnerText);
			Assert.Equal(fixture.Report2, difference.SelectSingleNode("//MainInfo/System2/Source").InnerText);
			XmlNodeList main = Collector(difference, "Xml Both Registry Settings").SelectNodes("RegDump/RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main']");
			// The key appears once per system, with the first report's copy first, so main[0] and
			// main[1] are the two sides.
			Assert.Equal(new[] { "1both", "2both" }, main.Cast<XmlNode>().Select(n => n.Attributes["System"].Value));
			Assert.Equal("http://www.example.com/", main[0].SelectSingleNode("RegValue[@Name='Start Page']").InnerText);
			Assert.Equal("http://www.changed.example/", main[1].SelectSingleNode("RegValue[@Name='Start Page']").InnerText);
			// A value that is equal in both reports does not appear at all.
			Assert.Null(difference.SelectSingleNode("//RegValue[@Name='Search Page']"));

			Assert.Equal(new[] { @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\iedigestonly2" },
				Start.Values(Collector(difference, "Xml2 Only Registry Settings"), "RegDump/RegKey/@Name"));
			Assert.Empty(Collector(difference, "Xml1 Only Registry Settings").SelectNodes("RegDump/RegKey").Cast<XmlNode>());
			Assert.Equal(new[] { "Example Research Helper" }, Start.Values(Collector(difference, "Xml1 Only AddOn Information"), "Add-Ons/Add-On/@Name"));
			// Add-ons that are the same on both sides are left out, so this node is empty.
			Assert.Empty(Collector(difference, "Xml Both AddOn Information").SelectNodes("Add-Ons/*").Cast<XmlNode>());

			string xslt = File.ReadAllText(Path.Combine(fixture.Folder, "iedigestdf.xslt"));
			string html = CreateXml.TransformXMLToHTML(File.ReadAllText(fixture.Difference), xslt);
			// Splitting the row at "<td>" leaves the text before the first cell at index 0 and the
			// key name at index 1. That puts the first system's value at index 2 and the second
			// system's value at index 3.
			string row = html.Split(new[] { "<tr>" }, StringSplitOptions.None).Single(r => r.Contains("<td>HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main</td>"));
			string[] cells = row.Split(new[] { "<td>" }, StringSplitOptions.None);
			Assert.Contains("http://www.example.com/", cells[2]);
			Assert.Contains("http://www.changed.example/", cells[3]);

			// The stand-in browser was started with the difference report.
			Assert.Contains(Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])), d =>
			{
				// Reading can throw an IOException for a process that ends between the directory
				// listing and the read; such a process is counted as not matching.
				try { return File.ReadAllText(d + "/cmdline").Contains(fixture.Difference); } catch (IOException) { return false; }
			});
		}

		[Fact]
		public void KnownDifferencesAreLeftOutOnlyWhileSkipKnownDifferencesIsSet()
		{
			// With the default settings, the known differences set up by the fixture are missing
			// from the difference report.
			Assert.Null(difference.SelectSingleNode("//RegValue[@Name='Window_Placement']"));
			Assert.Null(difference.SelectSingleNode("//RegValue[@Name='LastUpdateTime']"));
			Assert.Null(difference.SelectSingleNode("//RegKey[contains(@Name,'5.0')]"));

			// Settings are reloaded before the flag is cleared, so this compare differs from the
			// fixture's only in SkipKnownDifferences.
			Start.Settings();
			Globals.AppSettings.Compare.SkipKnownDifferences = false;
			XmlDocument all = Start.Load(Start.ReportFile(Start.Run(fixture.Report1, fixture.Report2), "IEDigest_Compare*.XML"));
			// Two means one entry for each system.
			Assert.Equal(2, all.SelectNodes("//DataCollector[@Name='Xml Both Registry Settings']//RegValue[@Name='Window_Placement']").Count);
			Assert.Equal(2, all.SelectNodes("//RegValue[@Name='LastUpdateTime']").Count);
			Assert.Equal(2, all.SelectNodes("//RegKey[contains(@Name,'5.0')]").Count);
		}

		[Fact]
		public void AValueThatOnlyOneSideHasGetsAPlaceholderOnTheOther()
		{
			XmlNodeList values = difference.SelectNodes("//DataCollector[@Name='Xml Both Registry Settings']//RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main']/RegValue[@Name='OnlyInReport2']");
			// The first system has no such value, so its side carries "-" both as text and as the
			// Type.
			Assert.Equal(new[] { "-", "new" }, values.Cast<XmlNode>().Select(n => n.InnerText));
			Assert.Equal("-", values[0].Attributes["Type"].Value);
		}

		[Fact]
		public void ADifferenceReportThatCannotBeSavedEndsWithAnError()
		{
			string current = Directory.GetCurrentDirectory();
			// The difference report cannot be written into this folder, so Save fails and Main
			// returns 1. The old folder is restored even if the assert fails, so later tests are
			// not affected.
			Directory.SetCurrentDirectory("/proc");
			try
			{
				Assert.Equal(1, Program.Main(new[] { fixture.Report1, fixture.Report2 }));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
		}

		[Fact]
		public void AnErrorInTheCompareEndsWithItsCause()
		{
			// Removing the registry dump from the second report makes the compare throw inside the
			// worker. The test then checks that the message reaches the error output through
			// RunWorkerCompleted.
			XmlDocument report2 = Start.Load(fixture.Report2);
			XmlNode regDump = report2.SelectSingleNode("//RegDump");
			regDump.ParentNode.RemoveChild(regDump);
			string file = Path.Combine(fixture.Folder, "NoRegDump.XML");
			report2.Save(file);
			TextWriter saved = Console.Error;
			StringWriter error = new StringWriter();
			// Console.Error is captured and restored in finally, so other tests keep writing to
			// the real error stream.
			Console.SetError(error);
			try
			{
				Assert.Equal(1, Program.Main(new[] { fixture.Report1, file }));
			}
			finally
			{
				Console.SetError(saved);
			}
			Assert.Contains("Cannot import a null node", error.ToString());
		}
	}
}
