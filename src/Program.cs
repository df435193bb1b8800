namespace iedigest
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Reflection;

	/// <summary>
	/// The command-line start: with no arguments it writes the report into the current folder.
	/// </summary>
	public static class Program
	{
		public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		public static int IEVersion;
		public static string ProcessName = "iexplore.exe";
		// This start has no progress bar, so ExportXMLThread is never asked for progress.
		public static bool ShowProgressBar = false;
		public static BackgroundWorker ExportXMLThread = new BackgroundWorker();
		public static string ProcessID;

		private const string RegistryConfiguration = "iedigest.Resources.RegistryKeys.xml";

		[STAThread]
		public static int Main(string[] args)
		{
			Globals.CurrentReportTime = DateTime.Now.ToString("_yyyyMMdd_HHmmss");
			if (args.Length == 0)
			{
				return CreateReport();
			}
			Console.Error.WriteLine("usage: iedigest");
			return 1;
		}

		private static int CreateReport()
		{
			Settings AppSettings = Globals.AppSettings;
			CreateXml Report = new CreateXml();
			Report.StartURL = AppSettings.General.StartURL;
			Report.IEWait = AppSettings.General.ProcessWait;
			Report.DataCollectorMatrix = (AppSettings.Collectors.SystemInformation ? 1 | 2 : 0)
				| (AppSettings.Collectors.FileInformation ? 4 : 0)
				| (AppSettings.Collectors.RegistryData ? 8 : 0)
				| (AppSettings.Collectors.AddOns ? 16 : 0)
				| (AppSettings.Collectors.PolicyData ? 32 : 0);
			Report.Path = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
			Report.FileName = "IEDigest_" + Environment.MachineName + ".XML";
			Report.CreateIncExRegKeyList(RegistryConfiguration);
			if (AppSettings.Collectors.ProxySettings)
			{
				new DumpSysInfo().SetGlobalProxyInformation();
			}

			Report.Create();
			if (!Report.Save())
			{
				Console.Error.WriteLine("The report could not be saved in " + Report.Path);
				return 1;
			}
			Console.WriteLine("Report written to " + Report.Path + Report.FileName.Replace(".HTML", ".XML") + " and " + Globals.CurrentReportFileName);
			return 0;
		}
	}
}
