/*
 * Checks a single report built once by ReportFixture and shared by every test in ReportTests,
 * because xUnit's IClassFixture creates it once for the class. The fixture first writes a key
 * holding one value of each registry kind and removes it again on dispose. The tests cover the
 * stamped file names, the HTML sections, system properties, warnings, the registry dump, add-ons,
 * policies and the parsed proxy settings. Property fetches one SystemInformation value by name.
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
	/// One report of the stand-in registry content, with a key of every value kind added below an
	/// include key.
	/// </summary>
	public class ReportFixture : IDisposable
	{
		public const string Kinds = @"Software\Microsoft\Internet Explorer\Main\iedigestkinds";
		public string Folder, XmlFile;
		public XmlDocument Report;

		public ReportFixture()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Kinds))
			{
				// The 0x01 character fails Globals.isValidXML, and the dump test expects the value
				// to come out as "ab".
				key.SetValue("String", "a\u0001b");
				key.SetValue("Expand", @"%TEMP%\x", RegistryValueKind.ExpandString);
				// -1 is stored as a DWord, and its 32 bits are expected to show as "ffffffff".
				key.SetValue("DWord", -1);
				// These bytes are expected as "0a ff". That is the Globals.RegistryValueText
				// format: BitConverter gives "0A-FF", the dashes become spaces, and the text is
				// lowercased.
				key.SetValue("Binary", new byte[] { 0x0a, 0xff });
				// The expected text is "a;b;", with every string followed by a ';'.
				key.SetValue("Multi", new string[] { "a", "b" });
			}
			// File Information stays off, so no browser is started. The run happens in a fresh
			// folder, and exactly one stamped XML must come out of it.
			Start.Settings();
			Folder = Start.Run();
			XmlFile = Start.ReportFile(Folder);
			Report = Start.Load(XmlFile);
		}

		public void Dispose()
		{
			// Removes the whole key tree so that later runs don't find the added values.
			Registry.CurrentUser.DeleteSubKeyTree(Kinds);
		}
	}

	public class ReportTests : IClassFixture<ReportFixture>
	{
		private readonly ReportFixture fixture;

		public ReportTests(ReportFixture fixture)
		{
			this.fixture = fixture;
		}

		private string Property(string name)
		{
			// If the property is missing, SelectSingleNode returns null and the test fails with a
			// NullReferenceException.
			return fixture.Report.SelectSingleNode("//SystemInformation/Property[@Name='" + name + "']/Value").InnerText;
		}

		[Fact]
		public void ReportWritesStampedXmlTheHtmlBesideItAndTheStylesheet()
		{
			string stamped = Path.GetFileName(fixture.XmlFile);
			// CurrentReportTime still holds this run's stamp here, so it must match the name of
			// the XML file.
			Assert.Equal("IEDigest_" + Environment.MachineName + Globals.CurrentReportTime + ".XML", stamped);
			Assert.True(File.Exists(Path.Combine(fixture.Folder, "IEDigest.xslt")));
			string html = File.ReadAllText(Path.ChangeExtension(fixture.XmlFile, ".HTML"));
			// The mark-of-the-web count 0024 is the length of the URL, which is 24 characters, and
			// a CRLF must come before <html>.
			Assert.Contains("<!-- saved from url=(0024)http://www.diag.example/ -->\r\n<html>", html);
			// The HTML title repeats the XML name without the "IEDigest_" prefix.
			Assert.Contains("XML Report ( " + stamped.Replace("IEDigest_", "") + " )", html);
			foreach (string part in new[] { "System Information", "Warnings", "Add-Ons", "Policies", "Registry Settings" })
			{
				Assert.Contains("<h2>" + part + "</h2>", html);
			}
			Assert.Contains("Windows 7 Enterprise", html);
			Assert.Contains("Tabprocgrowth has been set", html);
			Assert.Contains("Example Research Helper", html);
			Assert.Contains("Prevent access to the command prompt", html);
			Assert.Contains("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main", html);
		}

		[Fact]
		public void SystemInformationComesFromTheRegistryAndTheMachine()
		{
			Assert.Equal("Windows 7 Enterprise", Property("OS Name"));
			Assert.Equal("11.0.9600.18817 Update: 11.0.47 (KB4040685)", Property("IE Version"));
			Assert.Equal(Environment.MachineName, Property("Machinename"));
			Assert.Equal(Environment.UserName, Property("User"));
			Assert.Equal("yes", Property("UAC enabled"));
			// The expected answer follows the pointer size of the test process: 8 bytes means
			// 64-bit.
			Assert.Equal(IntPtr.Size == 8 ? "yes" : "no", Property("64Bit"));
			Assert.StartsWith(DateTime.Now.ToShortDateString(), Property("Date"));
			Assert.Equal(11, Program.IEVersion);
		}

		[Fact]
		public void WarningsNameKeyNameAndValue()
		{
			// Finds the warning by its Name attribute. Its attributes follow in order: message,
			// key, value name, value.
			XmlNode tab = fixture.Report.SelectSingleNode("//Warning[WarningAttribute[@Name='Name']='tabprocgrowth']");
			Assert.Equal(new[] { "Tabprocgrowth has been set", @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", "tabprocgrowth", "0" },
				Start.Values(tab, "WarningAttribute"));
			Assert.Equal(new[] { "Found more than 5 security zones in HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones" },
				Start.Values(fixture.Report.SelectSingleNode("//Warning[contains(WarningAttribute,'security zones')]"), "WarningAttribute"));
			// Attributes that begin with HKEY are left out, so only the message and "found" are
			// compared.
			Assert.Equal(new[] { "Found Terminal Server shadow key entries", "found" },
				Start.Values(fixture.Report.SelectSingleNode("//Warning[contains(WarningAttribute,'Terminal Server')]"), "WarningAttribute").Where(v => !v.StartsWith("HKEY")));
			// Four warnings in total, of which the three above are checked in detail.
			Assert.Equal(4, fixture.Report.SelectNodes("//Warning").Count);
		}

		[Fact]
		public void RegistrySettingsDumpEveryKindAndLeaveOutTheExcludedSubtree()
		{
			// In RegDump a key's name is the hive, a backslash and the path.
			XmlNode kinds = fixture.Report.SelectSingleNode("//RegDump/RegKey[@Name='HKEY_CURRENT_USER\\" + ReportFixture.Kinds + "']");
			Func<string, string> value = name => kinds.SelectSingleNode("RegValue[@Name='" + name + "']").InnerText;
			Func<string, string> type = name => kinds.SelectSingleNode("RegValue[@Name='" + name + "']/@Type").Value;
			Assert.Equal("ab", value("String"));
			Assert.Equal(@"%TEMP%\x", value("Expand"));
			Assert.Equal("ExpandString", type("Expand"));
			Assert.Equal("ffffffff", value("DWord"));
			Assert.Equal("0a ff", value("Binary"));
			Assert.Equal("a;b;", value("Multi"));
			Assert.Equal("MultiString", type("Multi"));

			string[] keys = Start.Values(fixture.Report, "//RegDump/RegKey/@Name");
			Assert.Contains(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\cache", keys);
			// The same "5.0" path shows up under HKEY_LOCAL_MACHINE but not under
			// HKEY_CURRENT_USER, so the exclusion must not spread across hives.
			Assert.DoesNotContain(keys, k => k.StartsWith(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0"));
			Assert.Equal("http://www.example.com/", fixture.Report.SelectSingleNode("//RegKey[@Name='HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main']/RegValue[@Name='Start Page']").InnerText);
		}

		[Fact]
		public void AddOnsAreResolvedThroughTreatAsAndSortedByName()
		{
			XmlNodeList addOns = fixture.Report.SelectNodes("//Add-Ons/Add-On");
			// Sorting by name puts Accelerator Host at index 0.
			Assert.Equal(new[] { "Accelerator Host", "Example Research Helper" }, Start.Values(fixture.Report, "//Add-Ons/Add-On/@Name"));
			Assert.Equal("{C3E5B0A1-7F24-4D8B-9E61-5A2D0C8F4B17}", addOns[0].Attributes["AddOnGUID"].Value);
			Assert.Equal("System.Web.Http.WebHost.dll", addOns[0].Attributes["ModuleName"].Value);
			// The file attributes are path, an empty value and company. The two add-ons differ in
			// company and in isMicrosoft.
			Assert.Equal(new[] { "/usr/lib/mono/4.5/System.Web.Http.WebHost.dll", "", "Microsoft Corporation" },
				Start.Values(addOns[0], "FileInformation/File/FileAttribute"));
			Assert.Equal("true", addOns[0].Attributes["isMicrosoft"].Value);
			Assert.Equal("{6d53ec84-6aae-4787-aeee-f4628f01010c}", addOns[1].Attributes["AddOnGUID"].Value);
			Assert.Equal(new[] { "/usr/lib/mono/4.5/System.dll", "", "Mono development team" },
				Start.Values(addOns[1], "FileInformation/File/FileAttribute"));
			Assert.Equal("false", addOns[1].Attributes["isMicrosoft"].Value);
		}

		[Fact]
		public void PoliciesPresentInTheRegistryAreSortedAndGroupZeroIsLeftOut()
		{
			Assert.Equal(new[] { "Disable changing home page settings", "Home page", "Make proxy settings per-machine (rather than per-user)",
				"Prevent access to the command prompt", "Prevent running First Run wizard", "Security Zones: Use only machine settings" },
				Start.Values(fixture.Report, "//Policies/Policy/@DisplayName"));
			XmlNode home = fixture.Report.SelectSingleNode("//Policy[@DisplayName='Home page']");
			Assert.Equal(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Main", home.Attributes["RegistryKey"].Value);
			Assert.Equal("Start Page", home.Attributes["RegValueName"].Value);
			// isIE is written as "True"/"False", while isMicrosoft uses lowercase.
			Assert.Equal("True", home.Attributes["isIE"].Value);
			Assert.Equal("http://intranet.example.com/", home.SelectSingleNode("PolicyAttribute[@Name='RegValue']").InnerText);
			Assert.Equal("False", fixture.Report.SelectSingleNode("//Policy[@RegValueName='DisableCMD']/@isIE").Value);
		}

		[Fact]
		public void ProxySettingsAreParsedIntoMainInfo()
		{
			// Each flag is shown as two hex digits followed by the names of its set bits. For
			// example, 0x0F sets four bits and lists four names, and 0x0D (1101) sets three bits
			// and lists three. The detect time is a FILETIME turned into local short date plus
			// long time.
			Assert.Equal(new[] { "proxy.example.com:8080", "0x0F (AUTO_DETECT,AUTO_PROXY_URL,DIRECT,PROXY)", "0x0D (DETECTION_RUN,MIGRATED,USER_SET)",
				"<local>;*.example.com", "http://wpad.example.com/proxy.pac", DateTime.FromFileTime(131559552000000000).ToShortDateString() + " " + DateTime.FromFileTime(131559552000000000).ToLongTimeString() },
				Start.Values(fixture.Report, "//MainInfo/System/Proxy/*"));
		}
	}
}
