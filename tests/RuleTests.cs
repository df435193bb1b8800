/*
 * Tests single rules of the collectors against the registry. Each test sets the keys it needs and
 * puts them back in a finally block. These rules are: how registry paths and value names are read,
 * where the browser version comes from, which system warnings appear, how the proxy settings blob
 * is parsed, and how add-ons are named and versioned. Two helpers rewrite the connection-settings
 * blob with chosen flags and parse it, and a third registers an extra add-on for one read of the
 * add-on list.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using iedigest;
using Microsoft.Win32;
using Xunit;

namespace iedigest.Tests
{
	/// <summary>
	/// The rules that the report's parts rest on, each on keys that the test sets and puts back.
	/// </summary>
	public class RuleTests
	{
		private const string IEKey = @"SOFTWARE\Microsoft\Internet Explorer";
		private const string Connections = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

		[Fact]
		public void ReadRegistryTakesLongAndShortHiveNamesAndAnswersFoundForAKeyAlone()
		{
			DumpSysInfo info = new DumpSysInfo();
			// Both the short and the long hive name reach the same key. An empty value name reads
			// the key's default value, and a null value name only reports "found" when the key
			// exists. A missing key or value gives null.
			Assert.Equal("http://www.bing.com/", info.ReadRegistry(@"HKCU\Software\Microsoft\Internet Explorer\Main", "Search Page"));
			Assert.Equal("http://www.bing.com/", info.ReadRegistry(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", "Search Page"));
			Assert.Equal(@"C:\Windows\System32\ieframe.dll", info.ReadRegistry(@"HKCR\TypeLib\{EAB22AC0-30C1-11CF-A7EB-0000C05BAE0B}\1.1\0\win32", ""));
			Assert.Equal("found", info.ReadRegistry(@"HKLM\SOFTWARE\Microsoft\Internet Explorer", null));
			Assert.Null(info.ReadRegistry(@"HKLM\SOFTWARE\NoSuchKey", null));
			Assert.Null(info.ReadRegistry(@"HKLM\SOFTWARE\NoSuchKey", "Path"));
			Assert.Null(info.ReadRegistry(@"HKLM\SOFTWARE\Microsoft\Internet Explorer", "NoSuchValue"));
			Assert.Null(info.ReadRegistry(@"HKEY_USERS\.DEFAULT", "Search Page"));
		}

		[Fact]
		public void IEVersionTakesTheUpdateOnlyWhereItIsSetAndFallsBackToVersion()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(IEKey, true);
			try
			{
				// DeleteValue throws if the value is absent, so the test needs both version values
				// present at the start; finally writes both back.
				key.DeleteValue("svcUpdateVersion");
				Assert.Contains(new DumpSysInfo.SystemInformation("_IE Version", "11.0.9600.18817"), new DumpSysInfo().GetSystemSettings().ToArray());
				key.DeleteValue("svcVersion");
				// With svcVersion gone too, the version is taken from the remaining value, and
				// IEVersion follows its leading number.
				Assert.Contains(new DumpSysInfo.SystemInformation("_IE Version", "9.11.9600.18817"), new DumpSysInfo().GetSystemSettings().ToArray());
				Assert.Equal(9, Program.IEVersion);
			}
			finally
			{
				key.SetValue("svcVersion", "11.0.9600.18817");
				key.SetValue("svcUpdateVersion", "11.0.47");
			}
		}

		[Fact]
		public void WarningsForEnhancedSecurityAndAMissingBrowserPath()
		{
			RegistryKey zoneMap = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", true);
			const string AppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE";
			try
			{
				zoneMap.SetValue("IEHarden", 1);
				Registry.LocalMachine.DeleteSubKeyTree(AppPath);
				DumpSysInfo.SystemWarning[] warnings = new DumpSysInfo().GetSystemWarnings().Cast<DumpSysInfo.SystemWarning>().ToArray();
				Assert.Contains(warnings, w => w.Description == "IE Enhanced Security Configuration is active" && w.Value == "1");
				// The warning also sets the global IEHarden flag, which finally resets because it
				// is static state other tests read.
				Assert.True(Globals.IEHarden);
				Assert.Contains(warnings, w => w.Description == "Could not access IE path in registry" && w.Value == "error");
			}
			finally
			{
				zoneMap.SetValue("IEHarden", 0);
				using (RegistryKey appPath = Registry.LocalMachine.CreateSubKey(AppPath))
				{
					appPath.SetValue("", @"C:\Program Files\Internet Explorer\IEXPLORE.EXE");
					appPath.SetValue("Path", @"C:\Program Files\Internet Explorer;");
				}
				Globals.IEHarden = false;
			}
		}

		private static byte[] Blob(int flags)
		{
			// The saved blob is cloned, so the array read from the registry is left unchanged.
			byte[] saved = (byte[])Registry.CurrentUser.OpenSubKey(Connections).GetValue("DefaultConnectionSettings");
			byte[] blob = (byte[])saved.Clone();
			// The flags are written as four bytes at offset 8, in BitConverter's byte order, over
			// the copied blob.
			BitConverter.GetBytes(flags).CopyTo(blob, 8);
			return blob;
		}

		private static void ParseProxy(byte[] blob)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(Connections, true);
			byte[] saved = (byte[])key.GetValue("DefaultConnectionSettings");
			try
			{
				// The changed blob stays in the registry only while SetGlobalProxyInformation
				// runs.
				key.SetValue("DefaultConnectionSettings", blob);
				new DumpSysInfo().SetGlobalProxyInformation();
			}
			finally
			{
				key.SetValue("DefaultConnectionSettings", saved);
			}
		}

		[Fact]
		public void ProxyWithoutThePROXYFlagIsNotInUseAndABlobWithoutKnownFlagsStopsParsing()
		{
			ParseProxy(Blob(0x09));
			// Without the proxy flag, the proxy, bypass and auto-config entries are all "not in
			// use", whatever the blob holds.
			Assert.Equal("0x09 (AUTO_DETECT,DIRECT)", Globals.ProxyInformation.ProxyFlagString);
			Assert.Equal("not in use", Globals.ProxyInformation.Proxy);
			Assert.Equal("not in use", Globals.ProxyInformation.ProxyBypass);
			Assert.Equal("not in use", Globals.ProxyInformation.AutoConfigUrl);
			Assert.Equal("0x0D (DETECTION_RUN,MIGRATED,USER_SET)", Globals.ProxyInformation.AutoProxyDiscoveryFlagsString);

			// Version is set to a marker, so the next assert proves the second parse read it
			// again.
			Globals.ProxyInformation.Version = "before";
			ParseProxy(Blob(0x10));
			// Version and ProxyFlag are read before parsing stops at the flags. The flag string
			// and proxy keep the values left by the first parse.
			Assert.Equal("00000046 (70)", Globals.ProxyInformation.Version);
			Assert.Equal(0x10, Globals.ProxyInformation.ProxyFlag);
			Assert.Equal("0x09 (AUTO_DETECT,DIRECT)", Globals.ProxyInformation.ProxyFlagString);
			Assert.Equal("not in use", Globals.ProxyInformation.Proxy);
		}

		/// <summary>
		/// The add-ons, with one more registered by the given InProcServer32 value.
		/// </summary>
		private static XmlDocument AddOnsWith(string Clsid, string ValueName, string Value)
		{
			string Stats = @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\" + Clsid;
			// The empty Stats key is what puts the CLSID into the add-on list; the InProcServer32
			// value is what the list reads for its module.
			Registry.CurrentUser.CreateSubKey(Stats + @"\iexplore").Close();
			using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsid + @"\InProcServer32"))
			{
				server.SetValue(ValueName, Value);
			}
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<Data><Add-Ons /></Data>");
				// CreateXML fills the Add-Ons node, so the document must already hold one under
				// Data.
				DumpAddOns.CreateXML(doc);
				return doc;
			}
			finally
			{
				// Both keys are deleted even if reading fails, so the next call sees only the
				// usual add-ons.
				Registry.CurrentUser.DeleteSubKeyTree(Stats);
				Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid);
			}
		}

		[Fact]
		public void AnAddOnRegisteredOnlyAsAnAssemblyIsNamedAfterIt()
		{
			XmlDocument doc = AddOnsWith("{0B7E1F52-6C3A-4F0D-9D21-8A4E5C7B3F60}", "Assembly", "Example.Control, Version=1.0.0.0, Culture=neutral");
			XmlNode addOn = doc.SelectSingleNode("//Add-On[@Name='Example.Control']");
			Assert.Equal("(Assembly - skipped)", addOn.Attributes["ModuleName"].Value);
			// The module is not opened, so its file attributes come out as the skip marker and
			// "failed" twice.
			Assert.Equal(new[] { "(Assembly - skipped)", "failed", "failed" }, Start.Values(addOn, "FileInformation/File/FileAttribute"));
			Assert.Equal(new[] { "Accelerator Host", "Example Research Helper", "Example.Control" }, Start.Values(doc, "//Add-On/@Name"));
		}

		[Fact]
		public void AnAddOnWhoseModuleHasNoVersionStringsIsListedWithEmptyOnes()
		{
			const string Clsid = "{5a1c2e3f-7b4d-4c6e-8f90-1a2b3c4d5e6f}";
			string module = Path.GetTempFileName();
			int osMajorVersion = Globals.OSMajorVersion;
			try
			{
				// Before Vista the version is read through FileVersionInfo as well.
				Globals.OSMajorVersion = 5;
				// An empty value name writes the default value, which holds the module path. A
				// fresh temporary file has no version resource, so both version strings come out
				// empty.
				XmlNode addOn = AddOnsWith(Clsid, "", module).SelectSingleNode("//Add-On[@AddOnGUID='" + Clsid + "']");
				Assert.Equal(new[] { module, "", "" }, Start.Values(addOn, "FileInformation/File/FileAttribute"));
			}
			finally
			{
				Globals.OSMajorVersion = osMajorVersion;
				File.Delete(module);
			}
		}
	}
}
