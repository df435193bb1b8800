/*
 * Holds the program's configuration as five groups of values, each a nested struct, with defaults
 * filled in by the constructor. The groups are public fields, so callers read and change their
 * members in place. The class is marked serializable, so the runtime's serializers accept the
 * whole object.
 */
namespace iedigest
{
	using System;

	[Serializable()]
	public class Settings
	{
		public CommonStruct Common;
		public GeneralStruct General;
		public CollectorsStruct Collectors;
		public OutputStruct Output;
		public CompareStruct Compare;

		/// <summary>
		/// Members are set directly through Common, General and the rest. This compiles only
		/// because those groups are fields; if they were properties, each access would return a
		/// copy.
		/// </summary>
		public Settings()
		{
			Common.Application = "IEDigest";
			Common.Version = Program.AppVersion;

			General.ProcessWait = 3;
			General.StartURL = "about:blank";

			Collectors.FileInformation = true;
			Collectors.SystemInformation = true;
			Collectors.ProxySettings = true;
			Collectors.RegistryData = true;
			Collectors.PolicyData = true;
			Collectors.AddOns = true;

			Output.SaveMode = 1;
			Output.AutoOpenLogFile = false;
			Output.CreateLogArchive = true;

			Compare.SkipKnownDifferences = true;
			Compare.UseWow6432Node = false;
		}

		/// <summary>
		/// These are value types, so copying a group out of a Settings instance and editing the
		/// copy leaves the instance unchanged.
		/// </summary>
		public struct CommonStruct
		{
			public string Application;
			public string Version;
		}

		public struct GeneralStruct
		{
			public int ProcessWait;
			public string StartURL;
		}

		public struct CollectorsStruct
		{
			public bool FileInformation;
			public bool SystemInformation;
			public bool ProxySettings;
			public bool RegistryData;
			public bool PolicyData;
			public bool AddOns;
		}

		public struct OutputStruct
		{
			public int SaveMode;
			public bool AutoOpenLogFile;
			public bool CreateLogArchive;
		}

		public struct CompareStruct
		{
			public bool SkipKnownDifferences;
			public bool UseWow6432Node;
		}
	}
}
