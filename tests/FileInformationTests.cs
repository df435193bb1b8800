/*
 * Runs the program with only the file-information collector switched on and compares the report's
 * file list with the files that /proc shows mapped into the browser's tab process. A second test
 * checks that DumpSysInfo raises a process wait of zero when it gathers loaded modules. Stat reads
 * a process's name and parent id straight from /proc.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using iedigest;
using Xunit;

namespace iedigest.Tests
{
	public class FileInformationTests
	{
		// pid (comm) state ppid ...
		private static string[] Stat(string pid)
		{
			// Returns the name and the parent pid. The name is cut between the first '(' and the
			// last ')', so a name holding spaces or brackets stays whole. After ") " the fields
			// are state and then ppid, so "42 (a b) S 7 …" gives {"a b", "7"}.
			string stat = File.ReadAllText("/proc/" + pid + "/stat");
			int close = stat.LastIndexOf(')');
			return new[] { stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1), stat.Substring(close + 2).Split(' ')[1] };
		}

		[Fact]
		public void FileInformationListsTheModulesOfTheBrowsersTabProcess()
		{
			Start.Settings(FileInformation: true);
			// Start.Settings leaves every collector but File Information on, so these two lines
			// switch the others off and only file information is gathered.
			Globals.AppSettings.Collectors.SystemInformation = Globals.AppSettings.Collectors.RegistryData = false;
			Globals.AppSettings.Collectors.AddOns = Globals.AppSettings.Collectors.PolicyData = false;
			string file = Start.ReportFile(Start.Run());

			// The report is named after the tab process, the browser copy that the started one (-nomerge) started.
			string pid = Path.GetFileNameWithoutExtension(file).Split(new[] { "_PID" }, StringSplitOptions.None)[1];
			Assert.Equal(pid, Program.ProcessID);
			Assert.Equal("iexplore.exe", Stat(pid)[0]);
			Assert.DoesNotContain("-nomerge", File.ReadAllText("/proc/" + pid + "/cmdline"));

			// Only maps lines with a pathname (" /") are kept, which drops anonymous mappings. The
			// path is lowercased, made distinct and sorted, so it can be compared as a set with
			// the report's names.
			string[] mapped = File.ReadAllLines("/proc/" + pid + "/maps").Where(l => l.Contains(" /"))
				.Select(l => l.Substring(l.IndexOf(" /") + 1).ToLower()).Distinct().OrderBy(f => f).ToArray();
			XmlDocument report = Start.Load(file);
			Assert.Equal(mapped, Start.Values(report, "//FileInformation/File/@Name").OrderBy(f => f));
			// libc is taken as a mapped file whose isMicrosoft flag is expected to be false.
			XmlNode shell = report.SelectSingleNode("//FileInformation/File[@Name='" + mapped.First(f => f.EndsWith("/libc.so.6")) + "']");
			Assert.Equal("false", shell.Attributes["isMicrosoft"].Value);
			Assert.Equal(new FileInfo(shell.Attributes["Name"].Value).Length.ToString(), shell.SelectSingleNode("FileAttribute[@Name='FileLength']").InnerText);
			// The attribute names must appear in exactly this order.
			Assert.Equal(new[] { "FileLength", "FileName", "FileVersion", "FileDescription", "ProductName" }, Start.Values(shell, "FileAttribute/@Name"));
		}

		[Fact]
		public void ProcessWaitBelowOneSecondIsRaisedToOne()
		{
			DumpSysInfo info = new DumpSysInfo();
			info.StartURL = "about:blank";
			info.ProcessWait = 0;
			// Reading IELoadedModules is what makes the collection run, and with it the raise of
			// ProcessWait from 0 to 1.
			Assert.NotEmpty(info.IELoadedModules);
			Assert.Equal(1, info.ProcessWait);
		}
	}
}
