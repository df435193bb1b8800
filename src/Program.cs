/*
 * Builds the diagnostics report from the command line, or compares two saved reports into a
 * difference report. With no arguments, the enabled collectors are turned into one bit mask, and
 * the report is created and saved in the current folder. With two report paths, both are loaded as
 * XML, and a Compare object runs on a BackgroundWorker while this thread pumps messages until the
 * worker ends. The exit code is 0 on success and 1 on a usage error, a failed save or a compare
 * that failed or never completed.
 */
namespace iedigest
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Reflection;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml;

	/// <summary>
	/// The command-line start: with no arguments it writes the report into the current folder, with
	/// two report files it writes the difference report of the two there.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Read once from the executing assembly's version.
		/// </summary>
		public static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		/// <summary>
		/// Set while system settings are read, from the leading number of the version found:
		/// "9.11.9600.18817" gives 9, as the rule tests check.
		/// </summary>
		public static int IEVersion;
		public static string ProcessName = "iexplore.exe";
		// This start has no progress bar, so ExportXMLThread is never asked for progress.
		public static bool ShowProgressBar = false;
		public static BackgroundWorker ExportXMLThread = new BackgroundWorker();
		public static string ProcessID;

		/// <summary>
		/// Passed to CreateIncExRegKeyList as the source of the registry keys the report includes
		/// and excludes.
		/// </summary>
		private const string RegistryConfiguration = "iedigest.Resources.RegistryKeys.xml";

		[STAThread]
		public static int Main(string[] args)
		{
			// Set before either path runs, because the compare file name below ends with this
			// stamp.
			Globals.CurrentReportTime = DateTime.Now.ToString("_yyyyMMdd_HHmmss");
			if (args.Length == 0)
			{
				return CreateReport();
			}
			if (args.Length == 2)
			{
				return CompareReports(args[0], args[1]);
			}
			Console.Error.WriteLine("usage: iedigest [report1.XML report2.XML]");
			return 1;
		}

		private static int CreateReport()
		{
			Settings AppSettings = Globals.AppSettings;
			CreateXml Report = new CreateXml();
			Report.StartURL = AppSettings.General.StartURL;
			Report.IEWait = AppSettings.General.ProcessWait;
			// Each enabled collector adds its bits to the mask, and SystemInformation adds two
			// bits at once. For example, only FileInformation and AddOns enabled gives 4 | 16 =
			// 20, and nothing enabled gives 0.
			Report.DataCollectorMatrix = (AppSettings.Collectors.SystemInformation ? 1 | 2 : 0)
				| (AppSettings.Collectors.FileInformation ? 4 : 0)
				| (AppSettings.Collectors.RegistryData ? 8 : 0)
				| (AppSettings.Collectors.AddOns ? 16 : 0)
				| (AppSettings.Collectors.PolicyData ? 32 : 0);
			// The path ends with a separator because messages join it straight to FileName.
			Report.Path = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
			Report.FileName = "IEDigest_" + Environment.MachineName + ".XML";
			Report.CreateIncExRegKeyList(RegistryConfiguration);
			if (AppSettings.Collectors.ProxySettings)
			{
				// Fills the global proxy information before Create runs, so the report can include
				// it.
				new DumpSysInfo().SetGlobalProxyInformation();
			}

			Report.Create();
			// Create only builds the report; nothing reaches the disk until Save, whose false
			// result is the only failure checked here.
			if (!Report.Save())
			{
				Console.Error.WriteLine("The report could not be saved in " + Report.Path);
				return 1;
			}
			Console.WriteLine("Report written to " + Report.Path + Report.FileName.Replace(".HTML", ".XML") + " and " + Globals.CurrentReportFileName);
			return 0;
		}

		private static int CompareReports(string Report1, string Report2)
		{
			XmlDocument XMLRef1 = new XmlDocument();
			XmlDocument XMLRef2 = new XmlDocument();
			XMLRef1.Load(Report1);
			XMLRef2.Load(Report2);
			// Full paths are stored, so the difference report names its sources independently of
			// the current folder.
			Globals.System1XMLSource = Path.GetFullPath(Report1);
			Globals.System2XMLSource = Path.GetFullPath(Report2);

			// Compare hands its results on in RunWorkerCompleted; with this context the worker
			// raises it on this thread, inside DoEvents, so the loop below ends only after every
			// completion handler has run.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			BackgroundWorker CompareWorker = new BackgroundWorker();
			Compare CompareReport = new Compare(CompareWorker);
			CompareReport.IsCmdProcess = true;
			CompareReport.Path = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
			CompareReport.FileName = "IEDigest_Compare" + Globals.CurrentReportTime + ".XML";
			// The worker is already running when the handler below is attached. This works because
			// completion is posted to this thread and only runs inside DoEvents.
			CompareReport.Start(XMLRef1, XMLRef2);
			bool Completed = false;
			Exception CompareError = null;
			CompareWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { Completed = true; CompareError = e.Error; };
			// IsBusy clears in the same posted callback that raises RunWorkerCompleted, so the
			// loop ends only after the handler has run.
			while (CompareWorker.IsBusy)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}

			// If the loop ends without the handler having run, there is no result to report.
			if (!Completed)
			{
				return 1;
			}
			// An exception thrown inside the compare reaches this thread only as e.Error; its
			// message is the only cause printed.
			if (CompareError != null)
			{
				Console.Error.WriteLine("The compare failed: " + CompareError.Message);
				return 1;
			}
			if (CompareReport.CompareResult.XMLSaveError)
			{
				Console.Error.WriteLine("The difference report could not be saved in " + CompareReport.Path);
				return 1;
			}
			Console.WriteLine("Difference report written to " + CompareReport.Path + CompareReport.FileName);
			return 0;
		}
	}
}
