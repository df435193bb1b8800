/*
 * Compares two XML reports, writes an XML report of their differences along with its stylesheet,
 * and then opens that report. Start reads which collectors each report lists under Tool. It keeps
 * the collectors both reports share as XPath sets in DataCollectorList and passes both documents
 * to the shared BackgroundWorker. On the worker, CompareNodes first deletes from the input
 * documents every child found identically in a matching entry of both. bw_DoWork then copies what
 * is left into XmlCmpOutput as three sections per collector: entries named in both reports,
 * entries only in report 1, and entries only in report 2. bw_RunWorkerCompleted either records a
 * save failure or starts Program.ProcessName on the saved file.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using System.Management;
using System.Xml;
using System.IO;
using System.ComponentModel;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Zip;
using System.Windows.Forms;
using System.Reflection;
namespace iedigest
{
	/*
	 * Compare
	 * */
	/// <summary>
	/// This compares two XML reports and writes a report of all differences
	/// </summary>
	public class Compare : CreateMain {
		
		//Background thread
		#region Properties
		public static BackgroundWorker CompareThread;
		private ProgressBar MyProgressBar;
		/// <summary>
		/// Running percentage. CompareNodes raises it by MyStep for each report-1 entry and reports
		/// it rounded to an int.
		/// </summary>
		private float MyProgress;
		/// <summary>
		/// Share of 100 given to each report-1 entry across all collectors; with 400 entries it is
		/// 0.25.
		/// </summary>
		private float MyStep;
		private bool ShowProgressBar;

		/// <summary>
		/// Summary for the caller. In this document only XMLSaveError is ever assigned, by
		/// bw_RunWorkerCompleted when saving fails.
		/// </summary>
		public struct CompareResultStruct {
            public bool XMLSaveError;
			public int Warnings, CheckedKeys, KeyDifferences, CheckedFiles, FileDifferences, CheckedSysInfo, SysInfoDifferences;
			public CompareResultStruct(bool XMLSaveError, int Warnings,int CheckedKeys,int KeyDifferences,int CheckedFiles,int FileDifferences,int CheckedSysInfo, int SysInfoDifferences) {
                this.XMLSaveError = XMLSaveError;
				this.Warnings = Warnings;
				this.CheckedKeys = CheckedKeys;
				this.KeyDifferences = KeyDifferences;
				this.CheckedFiles = CheckedFiles;
				this.FileDifferences = FileDifferences;
				this.CheckedSysInfo = CheckedSysInfo;
				this.SysInfoDifferences = SysInfoDifferences;
			}
		};
		public CompareResultStruct CompareResult;
        public bool IsCmdProcess { get; set; }

		#endregion
		/*
		 * Global Variables
		 * */
		#region Global Variables
        private ArrayList DataCollectorList = new ArrayList();
		/// <summary>
		/// Output document. bw_DoWork loads it from the embedded template, and every node added to
		/// it is created or imported through it.
		/// </summary>
		private XmlDocument XmlCmpOutput  = new XmlDocument();
		/// <summary>
		/// Carries both input documents to the worker as the RunWorkerAsync argument.
		/// </summary>
		private class ThreadObject  {
			public XmlDocument Ref1 { get; set; }
			public XmlDocument Ref2 { get; set; }
		};
		/// <summary>
		/// One collector to compare. MainNode is the XPath of its section in a report and Node is
		/// the XPath of its entries. The three names label the both, report-1-only and
		/// report-2-only sections of the output.
		/// </summary>
		protected struct CompareDataCollectorObject {
			public string MainNode, Node, DataCollectorObjectXmlBoth, DataCollectorObjectXml1Only, DataCollectorObjectXml2Only;
			public CompareDataCollectorObject (string MainNode, string Node, string DataCollectorObjectXmlBoth, string DataCollectorObjectXml1Only, string DataCollectorObjectXml2Only)
			{  this.MainNode = MainNode; this.Node = Node; this.DataCollectorObjectXmlBoth = DataCollectorObjectXmlBoth; this.DataCollectorObjectXml1Only = DataCollectorObjectXml1Only; this.DataCollectorObjectXml2Only = DataCollectorObjectXml2Only;}
		}
		#endregion

        #region iedigest_old
        /*
         * Constructor with ProgressBar
         * */
        public Compare(ProgressBar ProgressBarObject, BackgroundWorker Worker)
		{
			// The worker is kept in a static field, so every Compare instance shares it.
			CompareThread = Worker;
			MyProgressBar = ProgressBarObject;
			ShowProgressBar = true;
		}
		/*
		 * Overloaded constructor with out a progress bar.
		 * */
        public Compare(BackgroundWorker Worker)
		{
			CompareThread = Worker;
			ShowProgressBar = false;
		}
		public void Start(System.Xml.XmlDocument XMLRef1, System.Xml.XmlDocument XMLRef2) {
			// Bit sets of the collectors each report lists: 1 system information, 2 warnings, 4
			// file information, 8 registry, 16 add-ons, 32 policies. A report listing file
			// information and registry gives 12.
			int DataCollectorMatrixRef1, DataCollectorMatrixRef2;
			DataCollectorMatrixRef1 = 0; DataCollectorMatrixRef2 = 0;

			foreach (XmlNode Element in XMLRef1.SelectNodes("//Tool")) {
				if (Element.InnerText == "System Information") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 1;
				if (Element.InnerText == "Warnings") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 2;
				if (Element.InnerText == "File Information") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 4;
                if (Element.InnerText == "Add-Ons") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 16;
				if (Element.InnerText == "Registry Settings") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 8;
                if (Element.InnerText == "Policies") DataCollectorMatrixRef1 = DataCollectorMatrixRef1 | 32;
			}
			foreach (XmlNode Element in XMLRef2.SelectNodes("//Tool")) {
				if (Element.InnerText == "System Information") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 1;
				if (Element.InnerText == "Warnings") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 2;
				if (Element.InnerText == "File Information") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 4;
                if (Element.InnerText == "Add-Ons") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 16;
				if (Element.InnerText == "Registry Settings") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 8;
                if (Element.InnerText == "Policies") DataCollectorMatrixRef2 = DataCollectorMatrixRef2 | 32;
			}
			// A collector is compared only when both reports have its bit. The order of these
			// checks is the order of the sections in the output. The warnings bit 2 adds no
			// collector.
			if (((DataCollectorMatrixRef1 & 4) == 4) && ((DataCollectorMatrixRef2 & 4) == 4)) {
				DataCollectorList.Add(new CompareDataCollectorObject(
					"//DataCollector[contains(@Name,'File Information')]/Data/FileInformation" ,
					"//DataCollector[contains(@Name,'File Information')]/Data/FileInformation/File" , 
					"Xml Both File Information", "Xml1 Only File Information", "Xml2 Only File Information"));
			}
            if (((DataCollectorMatrixRef1 & 16) == 16) && ((DataCollectorMatrixRef2 & 16) == 16))
            {
				DataCollectorList.Add(new CompareDataCollectorObject(
					"//DataCollector[contains(@Name,'Add-Ons')]/Data/Add-Ons" ,
					"//DataCollector[contains(@Name,'Add-Ons')]/Data/Add-Ons/Add-On" , 
					"Xml Both AddOn Information", "Xml1 Only AddOn Information", "Xml2 Only AddOn Information"));
            }
            if (((DataCollectorMatrixRef1 & 32) == 32) && ((DataCollectorMatrixRef2 & 32) == 32))
            {
                DataCollectorList.Add(new CompareDataCollectorObject(
                    "//DataCollector[contains(@Name,'Policies')]/Data/Policies",
                    "//DataCollector[contains(@Name,'Policies')]/Data/Policies/Policy",
                    "Xml Both Policy Information", "Xml1 Only Policy Information", "Xml2 Only Policy Information"));
            }
            if (((DataCollectorMatrixRef1 & 8) == 8) && ((DataCollectorMatrixRef2 & 8) == 8))
            {
				DataCollectorList.Add(new CompareDataCollectorObject(		
					"//DataCollector[contains(@Name,'Registry Settings')]/Data/RegDump" ,
					"//DataCollector[contains(@Name,'Registry Settings')]/Data/RegDump/RegKey" , 
					"Xml Both Registry Settings", "Xml1 Only Registry Settings", "Xml2 Only Registry Settings" ));
			}
			int Architecture=0; //add up both architectures. If sum = 1 then it's x32/x64 compare, be careful!
			if (((DataCollectorMatrixRef1 & 1) == 1) && ((DataCollectorMatrixRef2 & 1) == 1)) {
					DataCollectorList.Add(new CompareDataCollectorObject(
						"//DataCollector[contains(@Name,'System Information')]/Data/SystemInformation" ,
						"//DataCollector[contains(@Name,'System Information')]/Data/SystemInformation/Property" , 
		                "Xml Both System Information", "Xml1 Only System Information", "Xml2 Only System Information"));
				// Both reports need a 64Bit property here, because its InnerText is read directly.
				if (XMLRef1.SelectSingleNode("//DataCollectors/DataCollector/Data/SystemInformation/Property[@Name='64Bit']").InnerText == "yes") Architecture+=1; //Yes, it's val = 1
				if (XMLRef2.SelectSingleNode("//DataCollectors/DataCollector/Data/SystemInformation/Property[@Name='64Bit']").InnerText == "yes") Architecture+=1;
			}
			// With no shared collector, an error box is shown even when Globals.ShowUI is off. The
			// worker is never started, so nothing is saved or opened.
			if (DataCollectorList.Count == 0)
            {
                if (Globals.CompareToDefault)
                {
                    MessageBox.Show("Compare to IE defaults failed. Report 1 is probably missing registry collector", "Compare failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("No data collectors found. Double check XML file.", "Compare fault", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
				return;
			}
			if (Architecture == 1 && Globals.ShowUI) MessageBox.Show("You are trying to compare x86 and a x64 log file. Please expect a lot of differences!","Compare warning",MessageBoxButtons.OK,MessageBoxIcon.Warning);
			/*
			 * Start backgroud thread here
			 * GUI could randomly freeze for 2-3 minutes...
			 * */

			if (ShowProgressBar) MyProgressBar.Visible = true;
			ThreadObject MyThreadObject = new ThreadObject();
			MyThreadObject.Ref1 = XMLRef1;
			MyThreadObject.Ref2 = XMLRef2;
			// The handlers are added to the shared static worker. ProgressChanged is wired only
			// when there is a bar, matching the ReportProgress calls in CompareNodes, and those
			// calls need WorkerReportsProgress set before the run starts.
			CompareThread.DoWork += new DoWorkEventHandler(bw_DoWork);
			CompareThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
			if (ShowProgressBar) CompareThread.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
			CompareThread.WorkerReportsProgress = true;
			CompareThread.RunWorkerAsync(MyThreadObject);
		}
		/// <summary>
		/// Runs on the worker thread and changes the two input documents while building
		/// XmlCmpOutput. e.Result is false when the report cannot be saved and true once the
		/// stylesheet is written.
		/// </summary>
		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			ThreadObject MyThreadObject = e.Argument as ThreadObject;
		
			int NodeCount=0;
			string ResourceName;
            Stream ResourceStream;
			foreach (CompareDataCollectorObject DataCollectorObject in DataCollectorList) 
			{
				NodeCount+=MyThreadObject.Ref1.SelectNodes(DataCollectorObject.Node).Count;
			}
			// NodeCount covers the same report-1 entries that CompareNodes steps through, so the
			// bar ends near 100. With no entries the float division gives infinity, but it is
			// never added because CompareNodes then has nothing to loop over.
			if (ShowProgressBar) MyStep = 100f/NodeCount;
			
			// Shared values are removed from the inputs before anything is copied, so the output
			// holds only differences.
			foreach (CompareDataCollectorObject DataCollectorObject in DataCollectorList) 
			{
				CompareNodes(MyThreadObject, DataCollectorObject.MainNode,DataCollectorObject.Node);
			}
			/*
			 * Sort and arrange XML
			 * This process is somnewhat complex
			 * Step 1: Load in diff XML
			 * */
            ResourceName = "iedigest.Resources.difference.xml";
            ResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);


            // The template must provide IEDigest, DataCollectors, Title, and MainInfo with
            // System1/Source and System2/Source, all of which are looked up and written below.
            XmlCmpOutput.Load(ResourceStream); //XML for the compare results/xml
            ResourceStream.Close();
			/*
			 *  Add DatacollectorTag
			 * */
			XmlCmpOutput.SelectSingleNode("//IEDigest").Attributes.Append(XmlCmpOutput.CreateAttribute("Version")).InnerText = Program.AppVersion;


			XmlNode MainRef1,MainRef2,DataCollectorsChild,DataCollector, Result, MyDifference;
			Result = null; MainRef2 = null;
			DataCollectorsChild = XmlCmpOutput.SelectSingleNode("//DataCollectors");
			MyDifference = XmlCmpOutput.SelectSingleNode("//MainInfo/System1/Source");
			MyDifference.InnerText = Globals.System1XMLSource;
			MyDifference = XmlCmpOutput.SelectSingleNode("//MainInfo/System2/Source");
			MyDifference.InnerText = Globals.System2XMLSource;
			foreach (CompareDataCollectorObject DataCollectorObject in DataCollectorList) {
				//This is the "Main Node" name which is the last entry in the DataCollectorObject.MainNodeXPath
				string MainNodeName = "//" + (DataCollectorObject.MainNode.Substring(DataCollectorObject.MainNode.LastIndexOf('/') + 1));
				string NodeName = "//" + (DataCollectorObject.Node.Substring(DataCollectorObject.Node.LastIndexOf('/') + 1));
				/*
				 * 
				 * This is a loop through all data collectors
				 * 
				 * Step 2: Create 3 data collectors on top of the XML
				 *
				 *  a) Both are there, just names
				 *  
				 * Story: DataCollector 1 doesn't have the same menners, maybe because
				 *        it was not logged, these are excluded from the comparison.
				 *        DataCollector 2 - see above comment
				 * 
				 * 
				 * */
                XmlNode DataCollectorXmlBothTag = XmlCmpOutput.CreateElement("DataCollector");
                // The both section gets Data with an empty main node element, which matched
                // entries are appended to. The one-only sections get just Data, and the imported
                // leftover main node is added under it after the loop, so all three end up as
                // DataCollector/Data/<main node>.
                DataCollectorXmlBothTag.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = DataCollectorObject.DataCollectorObjectXmlBoth;
                DataCollectorXmlBothTag.AppendChild(XmlCmpOutput.CreateElement("Data")).AppendChild(XmlCmpOutput.CreateElement(MainNodeName.Replace("//", "")));
				DataCollectorsChild.AppendChild(DataCollectorXmlBothTag);
                
				DataCollectorsChild.AppendChild(XmlCreateDataCollector(DataCollectorObject.DataCollectorObjectXml1Only, MainNodeName.Replace("//", "")));
				DataCollectorsChild.AppendChild(XmlCreateDataCollector(DataCollectorObject.DataCollectorObjectXml2Only, MainNodeName.Replace("//", "")));
				// Deep copies of the already stripped sections, owned by XmlCmpOutput so their
				// nodes can be moved into it.
				MainRef1 = XmlCmpOutput.ImportNode(MyThreadObject.Ref1.SelectSingleNode(DataCollectorObject.MainNode), true);
				MainRef2 = XmlCmpOutput.ImportNode(MyThreadObject.Ref2.SelectSingleNode(DataCollectorObject.MainNode), true);
				Result = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DataCollectorObject.DataCollectorObjectXmlBoth + "']/Data/" + MainNodeName.Replace("//", ""));
				// MyDifference and DataCollector are reused here as the Data elements of the
				// report-1-only and report-2-only sections.
				MyDifference = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DataCollectorObject.DataCollectorObjectXml1Only + "']/Data" );
				DataCollector = XmlCmpOutput.SelectSingleNode("//DataCollector[@Name='" + DataCollectorObject.DataCollectorObjectXml2Only + "']/Data");
				/*
				 * Step 3; Insert data into these datacollectors
				 * */
				foreach (XmlNode Ref1Node in MainRef1.SelectNodes(NodeName)) {
					bool AllRegTweaksExcluded = false;
					foreach (XmlNode Ref2Node in MainRef2.SelectNodes(NodeName)) {
						if (Ref1Node.Attributes["Name"].Value==Ref2Node.Attributes["Name"].Value) {
							// With SkipKnownDifferences on, a registry key whose first attribute
							// contains any exclude entry's BaseKey\Key is dropped from both copies
							// and appears in no section. For example, BaseKey HKEY_CURRENT_USER
							// with Key Software\X also drops HKEY_CURRENT_USER\Software\X\Y.
							if ((Ref1Node.Name == "RegKey") && (Ref2Node.Name == "RegKey") && (Globals.AppSettings.Compare.SkipKnownDifferences)) {
								foreach (Globals.RegistryKeyStruct reg in Globals.RegistryCompareExludeList) {
									if (Ref1Node.Attributes[0].Value.Contains(reg.BaseKey + "\\" + reg.Key))
									{
										AllRegTweaksExcluded = true;
										MainRef1.RemoveChild(Ref1Node);
										MainRef2.RemoveChild(Ref2Node);
										break;
									}
								}
							}
							if (AllRegTweaksExcluded == true) 
							{
								break;
							}
							// Marks which report each entry of a pair came from.
							Ref1Node.Attributes.Append(XmlCmpOutput.CreateAttribute("System")).InnerText = "1both";
							Ref2Node.Attributes.Append(XmlCmpOutput.CreateAttribute("System")).InnerText = "2both";

							// For registry keys, every value name present in only one key gets a
							// placeholder with Type and text "-" in the other key. Both keys then
							// list the same names, which lets the sort below find every name in
							// Ref2Node.
							if (Ref1Node.Name == "RegKey") {
								//Fix crash problem with IEResetToolv2 tweaks.
								foreach (XmlNode MyNode in Ref1Node.ChildNodes) {
										if (Ref2Node.SelectSingleNode(MyNode.Name + "[@Name=" + XPathLiteral(MyNode.Attributes[0].InnerText) + "]") == null) {
												XmlNode NewXmlNode = XmlCmpOutput.CreateElement(MyNode.Name);
												NewXmlNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = MyNode.Attributes[0].InnerText;
												NewXmlNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Type")).InnerText = "-";
												NewXmlNode.InnerText = "-";
											Ref2Node.AppendChild(NewXmlNode);
										}
								}
								foreach (XmlNode MyNode in Ref2Node.ChildNodes) {
									if (Ref1Node.SelectSingleNode(MyNode.Name + "[@Name=" + XPathLiteral(MyNode.Attributes[0].InnerText) + "]") == null) {
										XmlNode NewXmlNode = XmlCmpOutput.CreateElement(MyNode.Name);
										NewXmlNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = MyNode.Attributes[0].InnerText;
										NewXmlNode.Attributes.Append(XmlCmpOutput.CreateAttribute("Type")).InnerText = "-";
										NewXmlNode.InnerText = "-";
										Ref1Node.AppendChild(NewXmlNode);
									}
								}
								/* Sort child nodes in Ref1Node and Ref2Node */
								 {
								ArrayList NodeSort = new ArrayList();
								foreach (XmlNode MyNode in Ref1Node.SelectNodes("RegValue")) 
								{
									NodeSort.Add(MyNode.Attributes["Name"].InnerText);	
								}
								// Each value is cloned, the clone is appended at the end, and then
								// the first match is removed, in sorted order. This leaves both
								// keys ordered by name.
								if (NodeSort.Count>1) {
									// Worked order: values B, A sort to A, B. Moving A gives B, A,
									// then moving B gives A, B, in both keys.
									NodeSort.Sort();
									foreach (string RegValueString in NodeSort) {
										XmlNode MyNode = Ref1Node.SelectSingleNode("RegValue[@Name=" + XPathLiteral(RegValueString) + "]");
										XmlNode MyNode2 = MyNode.Clone();
										MyNode = null;
										Ref1Node.AppendChild(MyNode2);
										MyNode = Ref1Node.SelectSingleNode("RegValue[@Name=" + XPathLiteral(RegValueString) + "]");
										Ref1Node.RemoveChild(MyNode);
										
										MyNode = Ref2Node.SelectSingleNode("RegValue[@Name=" + XPathLiteral(RegValueString) + "]");
										XmlNode MyNode3 = MyNode.Clone();
										MyNode = null;
										Ref2Node.AppendChild(MyNode3);
										MyNode = Ref2Node.SelectSingleNode("RegValue[@Name=" + XPathLiteral(RegValueString) + "]");
										Ref2Node.RemoveChild(MyNode);
									}
								}
							 }
							}
							// Appending moves the pair out of MainRef1 and MainRef2, so these
							// entries are not repeated in the one-only sections. Report 1 goes
							// first to keep each pair adjacent.
							Result.AppendChild(Ref1Node);
							Result.AppendChild(Ref2Node);
							break;
						}

					}

				}

				// What remains in each copy, entries with no same-named partner, forms the
				// one-only sections.
				MyDifference.AppendChild(MainRef1);
				DataCollector.AppendChild(MainRef2);
			}
			ArrayList RemoveList = new ArrayList();
			// Fixed registry values that are left out of the both section when
			// SkipKnownDifferences is on.
			RemoveList.Add(@"//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\TabbedBrowsing\NewTabPage']/RegValue[@Name='MFV']");
			RemoveList.Add(@"//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\WindowsSearch']/RegValue[@Name='UpgradeTime']");
			RemoveList.Add(@"//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections']/RegValue[@Name='SavedLegacySettings']");
			RemoveList.Add(@"//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main']/RegValue[@Name='Window_Placement']");
			RemoveList.Add(@"//DataCollector[@Name='Xml Both Registry Settings']/Data/RegDump/RegKey[@Name='HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\ApprovedExtensionsMigration']/RegValue[@Name='Timestamp']");
			if (Globals.AppSettings.Compare.SkipKnownDifferences) {
				foreach (string NodeXPath in RemoveList) {
					// The two identical lookups remove the first two matches. In the both section
					// these are the values under the report-1 and report-2 keys of that name. A
					// key left with no children is removed as well.
					Result = XmlCmpOutput.SelectSingleNode(NodeXPath);
					if (Result!=null) {
						XmlNode Parent;
						Parent = Result.ParentNode;
						Result.ParentNode.RemoveChild(Result);
						if (!Parent.HasChildNodes) Parent.ParentNode.RemoveChild(Parent);
					}
					// HKCU and HKLM
					Result = XmlCmpOutput.SelectSingleNode(NodeXPath);
					if (Result!=null) {
						XmlNode Parent;
						Parent = Result.ParentNode;
						Result.ParentNode.RemoveChild(Result);
						if (!Parent.HasChildNodes) Parent.ParentNode.RemoveChild(Parent);
					}
				}

				// Across the whole output, including the one-only sections, any value whose name
				// contains LastUpdateTime is removed, and so is its key when that leaves it empty.
				foreach(XmlNode MyNode in XmlCmpOutput.SelectNodes("//RegValue[contains(@Name,'LastUpdateTime')]")) {
					XmlNode MyParentNode = MyNode.ParentNode;
					MyParentNode.RemoveChild(MyNode);
					if (!MyParentNode.HasChildNodes) {
						MyParentNode.ParentNode.RemoveChild(MyParentNode);
					}
				}
			}
			// Path and FileName are joined with no separator. Any failure while setting the title
			// or saving ends the work with a false result and writes no stylesheet.
			try {
				XmlCmpOutput.SelectSingleNode("//Title").InnerText = "IEDigest V" + Program.AppVersion + " - Compare Report";
				XmlCmpOutput.Save(Path + FileName);
			} catch {
                e.Result = false;
                return;
			}
			// Copies the embedded stylesheet in 4096-byte blocks to iedigestdf.xslt in the same
			// folder, replacing any file already there.
			ResourceName = "iedigest.Resources.iedigestdf.xslt";
			ResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
			Stream XSLWriter = new FileStream(Path + "iedigestdf.xslt", FileMode.Create);
			byte[] byteinfo = new byte[4096];
			int readCount;
			try {
				while (( readCount = ResourceStream.Read(byteinfo, 0, byteinfo.Length)) > 0) {
					XSLWriter.Write(byteinfo,0,readCount);
				}
			} finally { XSLWriter.Close(); ResourceStream.Close();}
            //Create xslt file
            e.Result = true;
		}
		/// <summary>
		/// The text as an XPath literal: in apostrophes, or in quotes where it holds an apostrophe.
		/// </summary>
		private static string XPathLiteral(string Text) {
			// For example, it's becomes "it's" and abc becomes 'abc'.
			return Text.Contains("'") ? "\"" + Text + "\"" : "'" + Text + "'";
		}
		/// <summary>
		/// Builds a detached DataCollector element named CollectorName with an empty Data child;
		/// the caller attaches it.
		/// </summary>
		private System.Xml.XmlNode XmlCreateDataCollector(String CollectorName, String CollectorFirstNodeName) {
			CollectorFirstNodeName = (CollectorFirstNodeName.Substring(CollectorFirstNodeName.LastIndexOf('/') + 1));
			XmlElement TempElement = XmlCmpOutput.CreateElement("DataCollector");
			TempElement.Attributes.Append(XmlCmpOutput.CreateAttribute("Name")).InnerText = CollectorName;
			TempElement.AppendChild(XmlCmpOutput.CreateElement("Data"));
			return TempElement;
		}
		/// <summary>
		/// Deletes from both input documents what the two reports share. Entries are paired by the
		/// value of their first attribute. Within a pair, a report-1 child is removed together with
		/// the first report-2 child that has the same inner text and the same attribute values,
		/// compared position by position. Emptied entries are removed from their section, so only
		/// entries with differences stay.
		/// </summary>
		private void CompareNodes(ThreadObject MyThreadObject, string MainNodeName,string NodeName) {
			XmlNode MainRef1 = MyThreadObject.Ref1.SelectSingleNode(MainNodeName);
			XmlNode MainRef2 = MyThreadObject.Ref2.SelectSingleNode(MainNodeName);
			foreach (XmlNode FirstNode in MyThreadObject.Ref1.SelectNodes(NodeName)) {
				if (ShowProgressBar) {
                    // With MyStep 0.25, the third entry reports 0.75, which rounds to 1.
                    MyProgress += MyStep;
					CompareThread.ReportProgress(Convert.ToInt32(MyProgress));
				}
				foreach (XmlNode LastNode in MyThreadObject.Ref2.SelectNodes(NodeName)) {
					if (FirstNode.Attributes[0].Value == LastNode.Attributes[0].Value) {
						// An entry without children counts as equal on its first attribute alone.
						// Both entries are removed when report 2's entry has no children either,
						// and neither is removed when it has some.
						if (!FirstNode.HasChildNodes) {
							if (LastNode.HasChildNodes) break;
							if (!FirstNode.HasChildNodes) 
							{
								MainRef1.RemoveChild(FirstNode);
							}
							if (LastNode.HasChildNodes) break;
							MainRef2.RemoveChild(LastNode);
							break;
						}
						int i = 0;
						bool RemoveNode = false;
						// i advances only when the child at i found no match, because after a
						// removal the next child moves into index i. Children [a,b] against [b]: a
						// stays and i becomes 1, then b is removed from both, and the loop ends
						// since Count is 1.
						while (i < FirstNode.ChildNodes.Count) {
							if (!LastNode.HasChildNodes) break;
							for (int ii = 0; ii < LastNode.ChildNodes.Count; ii++) {
								bool Equal=true; int iii=0;
								if (!FirstNode.HasChildNodes) break;
								foreach (XmlAttribute Attrib in FirstNode.ChildNodes[i].Attributes) {
									if (Attrib.Value!=LastNode.ChildNodes[ii].Attributes[iii++].Value)
										Equal=false;
								}

								if (FirstNode.ChildNodes[i].InnerText != (LastNode.ChildNodes[ii].InnerText))
									Equal=false;
								if (Equal ==true) {
									FirstNode.RemoveChild(FirstNode.ChildNodes[i]);
									RemoveNode = true;
									LastNode.RemoveChild(LastNode.ChildNodes[ii]);
									break;
								}
							}
							if (RemoveNode == true) {
								RemoveNode = false;
							} else {
								i++;
							}
						}
						// The report-1 entry goes once all its children have matched. The report-2
						// entry goes only if it is empty too, so extra children keep it. Removal
						// needs each entry to be a direct child of the first main node.
						if (!FirstNode.HasChildNodes) {
							MainRef1.RemoveChild(FirstNode);
						}
						if (LastNode.HasChildNodes) break;
						MainRef2.RemoveChild(LastNode);
						break;
					}
				}
			}
		}
		
		/*
		 * Progress bar handler
		 * */
		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			// BackgroundWorker raises this through the synchronization context of the thread that
			// called RunWorkerAsync, which is where the bar can be updated.
			MyProgressBar.Value = e.ProgressPercentage;
		}
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
            // An exception on the worker stays in e.Error for the worker's owner, and nothing is
            // opened. A false result means the report could not be saved.
            if (e.Error != null) return;
            if ((bool)e.Result == false)
            {
                CompareResult.XMLSaveError = true;
                return;
            }
			// The saved report file is passed, in quotes, as the argument to the configured process,
			// started through the shell.
			System.Diagnostics.Process Proc = new System.Diagnostics.Process();
			ProcessStartInfo Info = new ProcessStartInfo
			{
                Arguments = "\"" + Path + FileName + "\"",
                FileName = Program.ProcessName,
				UseShellExecute = true
			};

			Proc.StartInfo = Info;
			Proc.Start();
		}
		#endregion
    }
}
