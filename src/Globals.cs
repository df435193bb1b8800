namespace iedigest
{
	using System;
	using System.Collections;
	using Microsoft.Win32;

	/// <summary>
	/// Settings and state shared by the report, the collectors and the compare.
	/// </summary>
	public static class Globals
	{
		public static Settings AppSettings = new Settings();
		public static bool CompareToDefault = false;
		public static bool ShowUI = true;
		public static string System1XMLSource = "";
		public static string System2XMLSource = "";
		public static bool IEHarden = false;
		public static bool Is64Bit = DumpSysInfo.Is64BitIntern();
		public static bool IEIs64Bit = Is64Bit;
		public static bool IEHideDuringModuleCollection = false;
		public static int OSMajorVersion = Environment.OSVersion.Version.Major;
		public static string CurrentReportTime = "";
		public static string CurrentReportFileName = "";

		/// <summary>
		/// Filled from DefaultConnectionSettings by DumpSysInfo.SetGlobalProxyInformation.
		/// </summary>
		public static ProxyInformationStruct ProxyInformation;

		public struct ProxyInformationStruct
		{
			public string Version, CurrentSettingsVersion, ProxyFlagString, Proxy, ProxyBypass, AutoConfigUrl;
			public string AutoProxyDiscoveryFlagsString, LastKnownGoodAutoConfigUrl, LastKnownDetectTime;
			public int ProxyFlag, AutoProxyDiscoveryFlags;
		}

		/// <summary>
		/// A registry key as the hive name (for example HKEY_CURRENT_USER) and the path below it.
		/// </summary>
		public struct RegistryKeyStruct
		{
			public string BaseKey, Key;
			public RegistryKeyStruct(string BaseKey, string Key)
			{
				this.BaseKey = BaseKey;
				this.Key = Key;
			}
		}

		public static ArrayList RegistryKeyIncludeList = new ArrayList();
		public static ArrayList RegistryKeyExcludeList = new ArrayList();

		/// <summary>
		/// Keys that differ from machine to machine; the compare leaves them out when
		/// SkipKnownDifferences is set.
		/// </summary>
		public static ArrayList RegistryCompareExludeList = new ArrayList(new RegistryKeyStruct[] {
			new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Wpad"),
			new RegistryKeyStruct("HKEY_CURRENT_USER", @"Software\Microsoft\Internet Explorer\Main\WindowsSearch"),
			new RegistryKeyStruct("HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\5.0")
		});

		/// <summary>
		/// Opens Key below the hive named BaseKey; null when the hive is unknown or the key is
		/// missing or cannot be opened.
		/// </summary>
		public static RegistryKey CreateBaseKey(string BaseKey, string Key)
		{
			RegistryKey Hive;
			switch (BaseKey)
			{
				case "HKEY_CURRENT_USER":
					Hive = Registry.CurrentUser;
					break;
				case "HKEY_LOCAL_MACHINE":
					Hive = Registry.LocalMachine;
					break;
				case "HKEY_CLASSES_ROOT":
					Hive = Registry.ClassesRoot;
					break;
				default:
					return null;
			}
			try
			{
				return Hive.OpenSubKey(Key);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A registry value as text: a multi-string value gives its strings joined by ";", a binary
		/// value its bytes in hex.
		/// </summary>
		public static string RegistryValueText(object Value)
		{
			if (Value is string[]) return string.Join(";", (string[])Value);
			if (Value is byte[]) return BitConverter.ToString((byte[])Value).Replace("-", " ").ToLower();
			return Value.ToString();
		}

		// http://www.w3.org/TR/xml/#charsets
		public static Predicate<char> isValidXML = delegate(char value)
		{
			return ((value >= 0x20) && (value <= 0xD7FF)) || ((value >= 0xE000) && (value <= 0xFFFD))
				|| (value == 0x9) || (value == 0xA) || (value == 0xD);
		};
	}
}
