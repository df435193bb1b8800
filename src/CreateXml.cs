/*
 * Builds the diagnostic report as an XmlDocument from an embedded template, fills it through a set
 * of data collectors, and writes it out as both XML and HTML. Create loads main.xml and writes the
 * version and proxy data. For each bit set in DataCollectorMatrix it then appends a DataCollector
 * block whose inner element the matching dump method finds by XPath and fills. Registry output
 * comes from KeyDump, which recurses through subkeys and calls DumpValues for each key. Save must
 * follow Create: it stamps the file name, saves the XML, then runs the embedded XSLT over the
 * saved text to produce the HTML report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections;
using Microsoft.Win32;
using System.Xml.Xsl;
using System.Security.AccessControl;
using System.Security.Principal;

namespace iedigest
{
    public class CreateXml : CreateMain
    {

        /// <summary>
        /// Element from the template that every collector block is appended to; Create sets it
        /// before any collector runs.
        /// </summary>
        private XmlNode XMLDataCollectors;
        /// <summary>
        /// RegDump element that DumpValues appends RegKey elements to; it is null until
        /// DumpRegInformation sets it, so KeyDump and DumpValues must not run before that.
        /// </summary>
        private XmlNode XMLRegDump;
        /// <summary>
        /// Set only when the module list has at least one entry; DumpFileInformation returns before
        /// using it otherwise.
        /// </summary>
        private XmlNode XMLFileInformation;

        //Class Constructor
        public CreateXml()
		{
			// The document starts empty; Create replaces its content by loading the embedded
			// template, so Create must run before Save.
			XmlDoc = new XmlDocument();
            // XmlDoc and StartURL come from CreateMain. Only an empty StartURL is replaced with
            // about:blank; a null one is kept.
            if(StartURL == ""){
                StartURL = "about:blank";
            }
		}



        //Main Create Function
		public bool Create()
		{

            // The template is a manifest resource, so its name is the default namespace followed
            // by folder and file name; XmlDoc.Load replaces anything already in the document.
            string MainXMLFile = "iedigest.Resources.main.xml";
            Stream xmlResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(MainXMLFile);
            XmlDoc.Load(xmlResourceStream);
            xmlResourceStream.Close();

            //Add the Version info attribute
            XmlDoc.SelectSingleNode("//IEDigest").Attributes.Append(XmlDoc.CreateAttribute("Version")).InnerText = Program.AppVersion;

            //Write Proxy Into the Main Info File
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/Name").InnerText = Globals.ProxyInformation.Proxy;
            // Each of these XPaths must match an element in main.xml, because SelectSingleNode
            // returns null for a missing element and setting InnerText on null throws.
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/ProxyFlag").InnerText = Globals.ProxyInformation.ProxyFlagString;
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/DiscoveryFlag").InnerText = Globals.ProxyInformation.AutoProxyDiscoveryFlagsString;
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/ProxyBypass").InnerText = Globals.ProxyInformation.ProxyBypass;
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/AutoConfigUrl").InnerText = Globals.ProxyInformation.AutoConfigUrl;
            XmlDoc.SelectSingleNode("//MainInfo/System/Proxy/LastKnownDetectTime").InnerText = Globals.ProxyInformation.LastKnownDetectTime;

            // Collectors run in the order below, not in bit order: bit 1 system information, 2
            // warnings, 4 files, 16 add-ons, 32 policies, and bit 8, the registry, last. For
            // example, a matrix of 9 (1 + 8) runs only System Information and Registry Settings.
            // Progress values from 15 to 100 are reported only when the progress bar is on.
            XMLDataCollectors = XmlDoc.SelectSingleNode("//DataCollectors");

            if ((DataCollectorMatrix & 1) == 1)
            {
                if (Program.ShowProgressBar)
                {
                    Program.ExportXMLThread.ReportProgress(15);
                }
                // The block must be attached to the document before the dump method runs, because
                // each dump method finds its target element (here //SystemInformation) with a
                // document-wide XPath, and that search does not see detached nodes.
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("System Information", "SystemInformation"));
                DumpSystemInformation();
            }

            if ((DataCollectorMatrix & 2) == 2)
            {
                if (Program.ShowProgressBar)
                {
                    Program.ExportXMLThread.ReportProgress(25);
                }
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("Warnings", "SystemWarnings"));
                DumpSystemWarnings();
            }

            if ((DataCollectorMatrix & 4) == 4)
            {
                if (Program.ShowProgressBar)
                {
                    Program.ExportXMLThread.ReportProgress(40);
                }
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("File Information", "FileInformation"));
                DumpFileInformation();
            }

            if ((DataCollectorMatrix & 16) == 16)
            {
                if (Program.ShowProgressBar)
                {
                    Program.ExportXMLThread.ReportProgress(50);
                }
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("Add-Ons", "Add-Ons"));
                // DumpAddOns looks up the //Add-Ons element created on the line above, so the
                // collector name and that XPath must stay in step.
                DumpAddOns.CreateXML(XmlDoc);
            }

            if ((DataCollectorMatrix & 32) == 32)
            {
                if (Program.ShowProgressBar)
                {
                    Program.ExportXMLThread.ReportProgress(60);
                }
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("Policies", "Policies"));
                // Same pairing: DumpPolicies fills the //Policies element created just above.
                DumpPolicies.CreateXML(XmlDoc);

            }

            if ((DataCollectorMatrix & 8) == 8)
            {
                if (Program.ShowProgressBar)
                {
                    // The registry dump reports 100 before it starts; it is the last collector to
                    // run.
                    Program.ExportXMLThread.ReportProgress(100);
                }
                XMLDataCollectors.AppendChild(XmlCreateDataCollector("Registry Settings", "RegDump"));
                DumpRegInformation();
            }

			// Every path that finishes returns true; exceptions from loading or filling the
			// document propagate to the caller.
			return true;
		}

        /// <summary>
        /// Builds &lt;DataCollector
        /// Name=CollectorName&gt;&lt;Data&gt;&lt;AttributeName/&gt;&lt;/Data&gt;&lt;/DataCollector&gt;
        /// and returns it detached, leaving the caller to append it. It also records the run by
        /// adding a Tool element with Type DataCollector and CollectorName as its text under
        /// //ToolsRun. AttributeName must be a valid XML element name, since CreateElement throws
        /// otherwise.
        /// </summary>
        private XmlNode XmlCreateDataCollector(string CollectorName, string AttributeName)
        {
            XmlElement XMLDataCollector;
            XmlNode XMLDataCollectorData, XMLTool;

            // Create the Data Collector Node Element
            XMLDataCollector = XmlDoc.CreateElement("DataCollector");
            XMLDataCollector.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = CollectorName;

            // Create the Data Collector Child - Data - and append the required child nodes
            XMLDataCollectorData = XMLDataCollector.AppendChild(XmlDoc.CreateElement("Data"));
            XMLDataCollectorData.AppendChild(XmlDoc.CreateElement(AttributeName));

            // Create the Tool entry for this Data Collector
            XMLTool = XmlDoc.CreateElement("Tool");
            XMLTool.Attributes.Append(XmlDoc.CreateAttribute("Type")).InnerText = "DataCollector";
            XMLTool.InnerText = CollectorName;

            XmlDoc.SelectSingleNode("//ToolsRun").AppendChild(XMLTool);
            return XMLDataCollector;
        }

        /// <summary>
        /// Writes one Warning element per entry from DumpSysInfo.GetSystemWarnings under
        /// //SystemWarnings. Description is always written. Registry Key, Name and Value are added
        /// only when non-null and non-empty, so readers of the report must allow for missing
        /// WarningAttribute entries.
        /// </summary>
        private void DumpSystemWarnings()
        {
            DumpSysInfo GetInformation = new DumpSysInfo();
            ArrayList WarningCollection = GetInformation.GetSystemWarnings();
            String WarningDescription;
            XmlNode XMLWarnings = XmlDoc.SelectSingleNode("//SystemWarnings");
            XmlNode WarningNode;
            XmlNode WarningAttribute;
 
            foreach (DumpSysInfo.SystemWarning CurWarning in WarningCollection)
            {
                WarningNode = XMLWarnings.AppendChild(XmlDoc.CreateElement("Warning"));

                WarningAttribute = XmlDoc.CreateElement("WarningAttribute");
                WarningAttribute.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "Description";
                //this sets the warning description it is the value that explains the actual warning
                WarningDescription = CurWarning.Description.Replace("#b", "");
                // Example: "Line one\r\nSee #bthis" becomes "Line one.See this". The #b markers
                // are dropped first, then each CRLF pair becomes a period; a lone \n is left as it
                // is.
                WarningDescription = WarningDescription.Replace("\r\n", ".");
                WarningAttribute.InnerText = WarningDescription;
                WarningNode.AppendChild(WarningAttribute);

                if (CurWarning.RegistryKey != null && CurWarning.RegistryKey.Length > 0)
                {
                    WarningAttribute = XmlDoc.CreateElement("WarningAttribute");
                    WarningAttribute.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "Registry Key";
                    WarningAttribute.InnerText = CurWarning.RegistryKey;
                    WarningNode.AppendChild(WarningAttribute);
                } 
                if (CurWarning.Name != null && CurWarning.Name.Length > 0)
                {
                    WarningAttribute = XmlDoc.CreateElement("WarningAttribute");
                    WarningAttribute.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "Name";
                    WarningAttribute.InnerText = CurWarning.Name;
                    WarningNode.AppendChild(WarningAttribute);
                }
                if (CurWarning.Value != null && CurWarning.Value.Length > 0)
                {
                    WarningAttribute = XmlDoc.CreateElement("WarningAttribute");
                    WarningAttribute.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "Value";
                    WarningAttribute.InnerText = CurWarning.Value;
                    WarningNode.AppendChild(WarningAttribute);
                }
            }
        }

        /// <summary>
        /// Writes each DumpSysInfo system setting under //SystemInformation as a Property element,
        /// with Name taken from the setting's Type and a Value child element.
        /// </summary>
        private void DumpSystemInformation()
        {
            
            DumpSysInfo GetInformation = new DumpSysInfo();
            ArrayList sysInfoProperties = GetInformation.GetSystemSettings();
            XmlNode XMLSysInfo = XmlDoc.SelectSingleNode("//SystemInformation");
            string SysInfoType = "";
            
            foreach (DumpSysInfo.SystemInformation CurInfo in sysInfoProperties)
            {
                //strip any '_' from name
                SysInfoType = CurInfo.Type;
                // Only one leading underscore is removed: "_OSName" becomes "OSName" and "__X"
                // becomes "_X". Type must be non-empty, because its first character is read.
                if(SysInfoType[0] == '_') {
                    SysInfoType = SysInfoType.Substring(1);
                }
                XmlNode XMLProperty = XMLSysInfo.AppendChild(XmlDoc.CreateElement("Property"));
                XMLProperty.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = SysInfoType;
                XMLProperty.AppendChild(XmlDoc.CreateElement("Value")).InnerText = CurInfo.Value;
            }
        }

        /// <summary>
        /// Walks every include-list root through KeyDump, which recurses into subkeys; exclusions
        /// are applied per key inside KeyDump.
        /// </summary>
        private void DumpRegInformation()
        {

            // Must be set before KeyDump runs, because DumpValues appends to this node.
            XMLRegDump = XmlDoc.SelectSingleNode("//RegDump");

            foreach (Globals.RegistryKeyStruct curKey in Globals.RegistryKeyIncludeList)
            {
                KeyDump(curKey.BaseKey, curKey.Key);
            }
        }

        private void DumpFileInformation()
        {


            DumpSysInfo DumpObj = new DumpSysInfo();
            DumpObj.StartURL = StartURL;
            DumpObj.ProcessWait = IEWait;
            ArrayList fileInfo = DumpObj.IELoadedModules;


            //exit if no file information is available
            DumpSysInfo.FileInformation test;
            try
            {
                // Reading the first entry serves as the empty check. An empty list throws
                // ArgumentOutOfRangeException and a null one throws NullReferenceException; either
                // way the method returns without touching the document, leaving the
                // FileInformation element empty.
                test = (DumpSysInfo.FileInformation)fileInfo[0];
                XMLFileInformation = XmlDoc.SelectSingleNode("//FileInformation");
            }
            catch
            {
                return;
            }

            XmlNode curNode;
            foreach (DumpSysInfo.FileInformation curInfo in fileInfo)
            {
                curNode = XMLFileInformation.AppendChild(XmlDoc.CreateElement("File"));
                curNode.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = curInfo.FileName;
                // isMicrosoft is the inverse of Is3rdParty: a module flagged third-party gets
                // "false", and every other module gets "true".
                curNode.Attributes.Append(XmlDoc.CreateAttribute("isMicrosoft")).InnerText = (curInfo.Is3rdParty == true) ? "false" : "true";

                // Each File gets the same five FileAttribute children in a fixed order:
                // FileLength, FileName, FileVersion, FileDescription, ProductName. FileName
                // repeats the Name attribute.
                XmlNode XMLProperty = curNode.AppendChild(XmlDoc.CreateElement("FileAttribute"));
                XMLProperty.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "FileLength";
                XMLProperty.InnerText = curInfo.FileLength;

                XmlNode XMLProperty1 = curNode.AppendChild(XmlDoc.CreateElement("FileAttribute"));
                XMLProperty1.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "FileName";
                XMLProperty1.InnerText = curInfo.FileName;

                XmlNode XMLProperty2 = curNode.AppendChild(XmlDoc.CreateElement("FileAttribute"));
                XMLProperty2.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "FileVersion";
                XMLProperty2.InnerText = curInfo.FileVersion;

                XmlNode XMLProperty3 = curNode.AppendChild(XmlDoc.CreateElement("FileAttribute"));
                XMLProperty3.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "FileDescription";
                XMLProperty3.InnerText = curInfo.FileDescription;

                XmlNode XMLProperty4 = curNode.AppendChild(XmlDoc.CreateElement("FileAttribute"));
                XMLProperty4.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = "ProductName";
                XMLProperty4.InnerText = curInfo.ProductName;

            }
            return;
        }

        /// <summary>
        /// Saves the built document as XML, then renders it to HTML. Only the XML save is guarded:
        /// a failure there returns false, while errors in the read-back, the XSLT step or the HTML
        /// write propagate. On success, FileName and Globals.CurrentReportFileName both name the
        /// HTML file.
        /// </summary>
        public bool Save()
        {

            // The process ID suffix is empty when Program.ProcessID is null.
            string ProcessID = (Program.ProcessID != null) ? "_PID" + Program.ProcessID : "";

            try
            {
                // The match is case-sensitive, so only an upper-case ".XML" gets the stamp.
                // Example: "IEDigest_Report.XML" with report time T and process ID 42 becomes
                // "IEDigest_ReportT_PID42.XML".
                FileName = FileName.Replace(".XML", Globals.CurrentReportTime + ProcessID + ".XML");
                Globals.CurrentReportFileName = FileName;

                // The title drops the "IEDigest_" prefix, so the example above shows as
                // "ReportT_PID42.XML".
                XmlDoc.SelectSingleNode("//Title").InnerText = "IEDigest V" + Program.AppVersion + " - XML Report ( " 
                        + FileName.Replace("IEDigest_","") +" ) ";
                // Normalize merges adjacent text nodes before saving.
                XmlDoc.Normalize();
                // Path is joined by plain concatenation, so it must end with a directory
                // separator, or be empty to use the working directory.
                XmlDoc.Save(Path + FileName);
            }

            catch
            {
                return false;
            }
            string XMLDocString = "";
            string XSLTDocString = "";
            string HTMLDocString = "";

            //read full XML file into XMLDocString
            XMLDocString = File.ReadAllText(Path + FileName);

            //open XSLT File
            string XSLTFile = "iedigest.Resources.iedigest.xslt";

            // The stylesheet is read from the manifest resource as UTF-8 text. The copy written
            // next goes into the report folder under a fixed name and overwrites any earlier copy.
            using (StreamReader myStream = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(XSLTFile), System.Text.Encoding.UTF8 ) )
            {
                XSLTDocString = myStream.ReadToEnd();
            }

            //Save a copy of the XSLT file that was used -- for debugging purposes only
            File.WriteAllText(Path + "IEDigest.xslt", XSLTDocString);
    
            // The transform runs on the text read back from disk, not on XmlDoc, so the HTML
            // reflects exactly what was saved.
            HTMLDocString = TransformXMLToHTML(XMLDocString, XSLTDocString);
            // FileName switches to the HTML name here; the XML file stays on disk under its
            // stamped name.
            FileName = FileName.Replace(".XML", ".HTML");
            Globals.CurrentReportFileName = FileName;
            
            // Inserts a saved-from-url comment before each exact lower-case "<html>" tag; Internet
            // Explorer reads this marker to choose the security zone for a page opened from disk.
            // Output whose html tag is upper-case or carries attributes is left unchanged.
            HTMLDocString = HTMLDocString.Replace("<html>", "<!-- saved from url=(0024)http://www.diag.example/ -->\r\n<html>");
            
            //save the HTML file
            File.WriteAllText(Path + FileName, HTMLDocString );

            return true;
        }

        /// <summary>
        /// Compiles the XSLT string and applies it to the XML string, returning the output text. No
        /// XsltArgumentList is passed, so the stylesheet's parameters keep their defaults. Load
        /// without XsltSettings leaves script blocks and the document() function disabled.
        /// </summary>
        public static string TransformXMLToHTML(string inputXml, string xsltString)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            using (XmlReader reader = XmlReader.Create(new StringReader(xsltString)))
            {
                transform.Load(reader);
            }
            StringWriter results = new StringWriter();
            using (XmlReader reader = XmlReader.Create(new StringReader(inputXml)))
            {
                transform.Transform(reader, null, results);
            }
            return results.ToString();
        }

        /// <summary>
        /// Dumps one key and then, depth-first, all its subkeys, writing a key's own values before
        /// any child. Example: Software\X with subkey A yields a RegKey element for ...\Software\X,
        /// then one for ...\Software\X\A. A key on the exclude list, or one that cannot be opened,
        /// is skipped together with its whole subtree.
        /// </summary>
        private void KeyDump(string RegBaseKey, string RegKey)
        {

            RegistryKey curKey;
            Globals.RegistryKeyStruct KeyStruct = new Globals.RegistryKeyStruct(RegBaseKey, RegKey);

            if (Globals.RegistryKeyExcludeList.Contains(KeyStruct))
            {
                return;
            }

            curKey = Globals.CreateBaseKey(RegBaseKey , RegKey);
            if (curKey == null)
            {
                return;
            }
            string[] subKeyNames;
            // The subkey names are captured and the handle closed before DumpValues and the
            // recursion run, so this level keeps no handle open while its subtree is walked.
            subKeyNames = curKey.GetSubKeyNames();
            curKey.Close();

            //get values in this key
            DumpValues(RegBaseKey , RegKey);

            //for each subkey, call the function to dump the values and sub keys
            foreach (string subKeyName in subKeyNames)
            {
                KeyDump(RegBaseKey , RegKey + "\\" + subKeyName);
            }

        }

        /// <summary>
        /// Appends one RegKey element named "&lt;base&gt;\&lt;path&gt;", with a RegValue child per
        /// value carrying the value name, its RegistryValueKind name as Type, and text formatted by
        /// kind. It reopens the key KeyDump has just opened, which is why the handle is used
        /// without a null check.
        /// </summary>
        private void DumpValues(string RegBaseKey, string RegKey)
        {
            string RegistryName;
            string RegistryValue;
            string RegistryType;
            XmlNode RegKeyNode;

            // sb is reused across the binary values in the loop and cleared after each one.
            StringBuilder sb = new StringBuilder("");
            //keep only characters that are valid in XML
            Predicate<char> isValid = delegate(char value)
            {
                // Keeps tab, LF, CR and the UTF-16 code units 0x20-0xD7FF and 0xE000-0xFFFD, which
                // are the XML 1.0 character ranges. Surrogate code units are dropped, so
                // characters beyond U+FFFF are removed as well.
                return ((value >= ' ') && (value <= '\xD7FF'))
                    || ((value >= '\xE000') && (value <= '\xFFFD'))
                    || value == '\t'
                    || value == '\n'
                    || value == '\r';
            };

            //Create Regkey information
            RegKeyNode = XMLRegDump.AppendChild(XmlDoc.CreateElement("RegKey"));
            RegKeyNode.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = RegBaseKey + "\\" + RegKey;
            byte[] ByteValue;
            int dwordValue;
            RegistryKey curKey = Globals.CreateBaseKey(RegBaseKey, RegKey);
            string[] valuenames = curKey.GetValueNames();

            for (int i = 0; i < valuenames.Length; i++)
            {

                RegistryName = valuenames[i];

                // The unnamed default value is reported as (Default).
                if (RegistryName == "") { RegistryName = "(Default)"; }


                // Kinds the switch below does not handle, such as QWord and None, keep the
                // ToString text read next.
                RegistryType = curKey.GetValueKind(valuenames[i]).ToString();

                try
                {
                    // DoNotExpandEnvironmentNames leaves %VAR% references in ExpandString values
                    // unexpanded. A missing value makes ToString throw, and the catch turns that
                    // into an empty string. For Binary and MultiString this text is overwritten in
                    // the switch.
                    RegistryValue = curKey.GetValue(valuenames[i], null, RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
                }
                catch {
                    RegistryValue = "";
                }

                switch (RegistryType)
                {
                    case "Binary":
                        ByteValue = (byte[])curKey.GetValue(valuenames[i]);
                        if (ByteValue == null)
                        {
                            break;
                        }
                        foreach (byte curByte in ByteValue)
                        {
                            // Each byte becomes two lower-case hex digits and a space: {0x0A,
                            // 0xFF} gives "0a ff ", which is trimmed below to "0a ff". An empty
                            // array gives "".
                            sb.Append(curByte.ToString("x").PadLeft(2, '0') + " ");
                        }
                        RegistryValue = sb.ToString();
                        sb.Length = 0;
                        //remove last space added to string
                        try
                        {
                            if (RegistryValue.Length > 0)
                            {
                                RegistryValue = RegistryValue.Remove(RegistryValue.Length - 1, 1);
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "DWord":
                        // RegistryValue holds the decimal text of the DWORD. It is parsed back and
                        // written as eight lower-case hex digits: 255 gives "000000ff" and -1
                        // gives "ffffffff".
                        dwordValue = System.Convert.ToInt32(RegistryValue);
                        RegistryValue = dwordValue.ToString("x");
                        RegistryValue = RegistryValue.PadLeft(8, '0');
                        break;
                    case "MultiString":
                        String[] strings;
                        strings = (String[])curKey.GetValue(valuenames[i]);
                        RegistryValue = "";
                        foreach (String curVal in strings)
                        {
                            // Every entry, including the last, gets a trailing semicolon:
                            // {"a","b"} gives "a;b;", and an empty array gives "".
                            RegistryValue = RegistryValue + curVal + ";";
                        }
                        RegistryValue = new string(Array.FindAll<char>(RegistryValue.ToCharArray(), isValid));
                        break;
                    case "String":
                        // String kinds are filtered through isValid so the text can be stored in
                        // XML; the binary and DWORD output is plain hex already.
                        RegistryValue = new string(Array.FindAll<char>(RegistryValue.ToCharArray(), isValid));
                        break;
                    case "ExpandString":
                        RegistryValue = new string(Array.FindAll<char>(RegistryValue.ToCharArray(), isValid));
                        break;
                    case "Unknown":
                        break;
                }

                XmlNode RegKeyValue = RegKeyNode.AppendChild(XmlDoc.CreateElement("RegValue"));
                RegKeyValue.Attributes.Append(XmlDoc.CreateAttribute("Name")).InnerText = RegistryName;
                RegKeyValue.Attributes.Append(XmlDoc.CreateAttribute("Type")).InnerText = RegistryType;
                RegKeyValue.InnerText = RegistryValue;
            }
            curKey.Close();
        }
    }
}
