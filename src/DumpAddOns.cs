/*
 * Collects the browser add-ons listed under Ext\Stats into Add-On elements under the report's
 * //Add-Ons node. CreateXML fills the shared KeyList from the embedded AddOnsKeys.xml through
 * CreateAddOnsList. For each subkey of Ext\Stats it resolves TreatAs, then looks up the CLSID
 * registration in the native view and, on 64-bit systems, in the Wow6432Node view. It writes each
 * add-on's name, server file path, version, company and Microsoft flag; add-ons with no CLSID
 * registration in either view are left out. Finally the Add-On elements are reordered
 * alphabetically by name.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Deployment.Compression.Zip;
using System.Security.AccessControl;
using System.Security.Principal;




namespace iedigest
{
    public static class DumpAddOns {
        /// <summary>
        /// Static, and refilled from scratch by each CreateAddOnsList call.
        /// </summary>
        private static ArrayList KeyList = new ArrayList();
        private const string XMLKeyFile = "AddOnsKeys.xml";

        /// <summary>
        /// Each //key element in the resource becomes a pair, with the name of its parent element
        /// as the base key and its text as the key path. Example:
        /// &lt;HKEY_CURRENT_USER&gt;&lt;key&gt;Software\A&lt;/key&gt;&lt;/HKEY_CURRENT_USER&gt;
        /// adds (HKEY_CURRENT_USER, Software\A).
        /// </summary>
        private static void CreateAddOnsList(string ResourceName)
        {
            Stream xmlResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            KeyList.Clear();

            XmlDocument DocObj = new XmlDocument();
            DocObj.Load(xmlResourceStream);
            xmlResourceStream.Close();
            foreach (XmlNode curNode in DocObj.SelectNodes("//key"))
            {
                KeyList.Add(new Globals.RegistryKeyStruct(curNode.ParentNode.Name, curNode.InnerText));
            }
            
        }
        
        public static void CreateXML(XmlDocument MainXmlDoc)
        {
            
            XmlNode XMLAddOn, XMLFileInfo, XMLFileData, XMLFileAttribute;
            // XMLAddOns is the element created by CreateXml's Add-Ons collector, and it must exist
            // before this call.
            XmlNode XMLAddOns = MainXmlDoc.SelectSingleNode("//Add-Ons");
            RegistryKey AddOnClassKey, MainDLL, AddOnClassKeyWow64, LocalServerDLL;

            ArrayList AddOnNames = new ArrayList();
        

            CreateAddOnsList("iedigest.Resources.AddOnsKeys.xml");

            foreach (Globals.RegistryKeyStruct curRegKey in KeyList)
            {
                string curKeyString = curRegKey.Key;
                // Only a list entry whose key path equals this string exactly, compared
                // case-sensitively, is scanned; every other entry is ignored. Each subkey of
                // Ext\Stats is taken as an add-on CLSID.
                if(curKeyString == @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats"){
                    
                    RegistryKey ExtStatKey = Globals.CreateBaseKey( curRegKey.BaseKey , curRegKey.Key);
                    if (ExtStatKey != null)
                    {
                        string[] subkeyNames = ExtStatKey.GetSubKeyNames();
                        for(int i=0; i<subkeyNames.Length; i++){
                            bool isAssembly = false;
                            
                            string CurAddonClsid = subkeyNames[i]; 
                            // A TreatAs redirect replaces the CLSID. The 64-bit view is checked
                            // first and the Wow6432Node view only when that fails; only one level
                            // of redirect is followed. A TreatAs key without a default value
                            // leaves the CLSID as it is.
                            RegistryKey CurKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT" , @"CLSID\" + CurAddonClsid + @"\TreatAs");

                            if(CurKey != null){
                                // GetValue returns its second argument when the default value is
                                // absent, which keeps the original CLSID.
                                CurAddonClsid = CurKey.GetValue("", CurAddonClsid).ToString();
                            }
                            else
                            {
                                CurKey = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + CurAddonClsid + @"\TreatAs");

                                if(CurKey != null){
                                    CurAddonClsid = CurKey.GetValue("", CurAddonClsid).ToString();
                                }
                            }
                            if (CurKey != null) CurKey.Close();

                            // These texts are what the report shows when a lookup fails. Later
                            // steps compare FilePath with "(failed)" to decide which fallback to
                            // try.
                            string AddOnName = "(value not set)";
                            string FilePath = "(failed)";
                            string FileVersion = "(failed)";

                            AddOnClassKey  = Globals.CreateBaseKey("HKEY_CLASSES_ROOT" , @"CLSID\" + CurAddonClsid);

                            // The Wow6432Node view is opened only on 64-bit systems; elsewhere
                            // only the native CLSID key counts.
                            if(Globals.Is64Bit) {
                                AddOnClassKeyWow64 = Globals.CreateBaseKey("HKEY_CLASSES_ROOT", @"Wow6432Node\CLSID\" + CurAddonClsid);
                            } else {
                                AddOnClassKeyWow64 = null;
                            }
                            if (AddOnClassKey != null || AddOnClassKeyWow64 != null)
                            {

                                //We found the AddOn we were looking for
                                XMLAddOn = XMLAddOns.AppendChild(MainXmlDoc.CreateElement("Add-On"));
                                XMLFileInfo = XMLAddOn.AppendChild(MainXmlDoc.CreateElement("FileInformation"));
                                XMLAddOn.Attributes.Append(MainXmlDoc.CreateAttribute("AddOnGUID")).InnerText = CurAddonClsid; 
                                
                                //Get AddOn Name, file name and version
                                if (AddOnClassKey == null) { AddOnClassKey = AddOnClassKeyWow64; } 
                                // If only the Wow6432Node registration exists, AddOnClassKey now
                                // points to it, so every lookup below uses that view. The name
                                // falls back to the Wow6432Node default value only when the native
                                // key has none.
                                if (AddOnClassKey.GetValue("") != null) {
                                    AddOnName = AddOnClassKey.GetValue("").ToString();
                                }
                                else if (AddOnClassKeyWow64 != null) {
                                    if (AddOnClassKeyWow64.GetValue("") != null)
                                    {
                                        AddOnName = AddOnClassKeyWow64.GetValue("").ToString();
                                    }
                                }


                                
                                // isAssembly is set whenever a server path is found, and it
                                // decides below whether a file version is looked up.
                                MainDLL = AddOnClassKey.OpenSubKey(@"InProcServer32");
                                if (MainDLL != null && MainDLL.GetValue("") != null)
                                {
                                    FilePath = MainDLL.GetValue("").ToString();
                                    isAssembly = true;
                                }


                                // LocalServer32 is tried only when InProcServer32 gave no path.
                                if (FilePath == "(failed)")
                                {
                                    LocalServerDLL = AddOnClassKey.OpenSubKey(@"LocalServer32");
                                    if (LocalServerDLL != null  && LocalServerDLL.GetValue("") != null)
                                    {
                                        FilePath = LocalServerDLL.GetValue("").ToString();
                                        isAssembly = true;
                                    }                                    
                                    if (LocalServerDLL != null) LocalServerDLL.Close();
                                }

                                // Handle ByPass Classes
                                // Usually an OCX control that invokes a framework control
                                if (FilePath == "(failed)")
                                {

                                    // Reached when neither server key has a default value. An
                                    // InProcServer32 key with an Assembly value marks a managed
                                    // class: its name replaces the CLSID description, and because
                                    // isAssembly stays false, the version is reported as "failed".
                                    if (MainDLL != null)
                                    {

                                        if (MainDLL.GetValue("Assembly") != null)
                                        {

                                            string FullName;
                                            FullName = MainDLL.GetValue("Assembly").ToString();
                                            // Keeps the text before the first comma of the
                                            // assembly's full name, or the whole value where it
                                            // has no comma.
                                            AddOnName = (FullName.IndexOf(',') < 0) ? FullName : FullName.Substring(0, FullName.IndexOf(','));
                                            FilePath = "(Assembly - skipped)";
                                        }
                                    }
                                   
                                }
                                // Builds a regex character class from every character
                                // Path.GetInvalidPathChars reports, escaped, and deletes those
                                // characters from the path. The path and the name are then cut
                                // down to the characters Globals.isValidXML accepts, so they can
                                // go into attributes.
                                Regex containsABadChar = new Regex(string.Format("[{0}]", Regex.Escape(new string(System.IO.Path.GetInvalidPathChars()))));

                                FilePath = containsABadChar.Replace(FilePath, "");
                                FilePath = new string(Array.FindAll<char>(FilePath.ToCharArray(), Globals.isValidXML));
                                AddOnName = new string(Array.FindAll<char>(AddOnName.ToCharArray(), Globals.isValidXML));
                                
                                //add addon name, and ModuleName
                                XMLAddOn.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = AddOnName;
                                AddOnNames.Add(AddOnName);
                                // ModuleName is the last path segment, so "C:\Windows\x.dll" gives
                                // "x.dll"; a text without a separator, such as "(failed)", passes
                                // through unchanged.
                                XMLAddOn.Attributes.Append(MainXmlDoc.CreateAttribute("ModuleName")).InnerText = Path.GetFileName(FilePath);

                                //add file information
                                XMLFileData = XMLFileInfo.AppendChild(MainXmlDoc.CreateElement("File"));
                                XMLFileData.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = FilePath;
                                XMLFileAttribute = XMLFileData.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                XMLFileAttribute.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileName";
                                XMLFileAttribute.InnerText = FilePath;

                                // get file version for assembly file
                                XMLFileAttribute = XMLFileData.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                XMLFileAttribute.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "FileVersion";
                                // The version is looked up only when a server path was found;
                                // otherwise it is written as "failed".
                                if (isAssembly)
                                {
                                    //For vista and 7 use C+ else use .NET
                                    if (Globals.OSMajorVersion > 5)
                                    {
                                        FileVersion = DumpSysInfo.GetFileVersion(FilePath);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            FileVersion = FileVersionInfo.GetVersionInfo(FilePath).FileVersion ?? "";
                                        }
                                        catch
                                        {
                                            FileVersion = "failed";
                                        }
                                    }
                                    // A file without a version string gives an empty version.
                                    FileVersion = new string(Array.FindAll<char>(FileVersion.ToCharArray(), Globals.isValidXML));
                                    XMLFileAttribute.InnerText = FileVersion;
                    

                                }
                                else
                                {
                                    XMLFileAttribute.InnerText = "failed";
                                }
                                //Add File Information (This is an empty string if the file is not found)
                                XMLFileAttribute = XMLFileData.AppendChild(MainXmlDoc.CreateElement("FileAttribute"));
                                XMLFileAttribute.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "CompanyName";
                                
                                string FileCompanyName;
                                try {
                                    // GetVersionInfo is called for every path, including the
                                    // fallback texts. When it throws, as it does for a file that
                                    // does not exist, the value is "failed"; an empty string comes
                                    // from a file that has no company name.
                                    FileCompanyName = FileVersionInfo.GetVersionInfo(FilePath).CompanyName ?? "";
                                }
                                catch{
                                    FileCompanyName = "failed";
                                }
                                FileCompanyName = new string(Array.FindAll<char>(FileCompanyName.ToCharArray(), Globals.isValidXML));
                                XMLFileAttribute.InnerText = FileCompanyName;

                                // Determine if the file is 3rd Party or not for the addon validator;
                                string isMicrosoft = "true";
                    
                                // isMicrosoft starts as "true" and becomes "false" only when
                                // CheckFor3rdParty returns true, so a file whose version data
                                // cannot be read is reported as "true".
                                try {
                                    if(DumpSysInfo.CheckFor3rdParty(FileVersionInfo.GetVersionInfo(FilePath).CompanyName) == true){
                                        isMicrosoft = "false";
                                    }
                                }
                                catch{
                                    ;
                                }

                                XMLAddOn.Attributes.Append(MainXmlDoc.CreateAttribute("isMicrosoft")).InnerText = isMicrosoft;
                                // These handles are opened only inside this branch, so they are
                                // closed only here.
                                if (MainDLL != null) MainDLL.Close();
                                AddOnClassKey.Close();
                                if (AddOnClassKeyWow64 != null) AddOnClassKeyWow64.Close();
                            }

                        }
                        ExtStatKey.Close();
                    }
                }
            }


            // Sort the AddOns Into Alphabetical Order
            AddOnNames.Sort();

            // Reorders by moving: for each sorted name, the first Add-On element still carrying
            // that name is deep-cloned onto the end and the original is removed. Moved nodes
            // always sit after unmoved ones, so each element created here is moved exactly once,
            // even with duplicate names, and the result follows the sorted order. Example: C, A, B
            // becomes A, B, C after three moves.
            foreach(string curAddon in AddOnNames){
                XmlNode OldNode = null;
                foreach (XmlNode candidate in XMLAddOns.SelectNodes("Add-On"))
                {
                    XmlAttribute nameAttribute = candidate.Attributes["Name"];
                    if (nameAttribute != null && nameAttribute.Value == curAddon)
                    {
                        OldNode = candidate;
                        break;
                    }
                }
                XmlNode newNode = OldNode.Clone();
                XMLAddOns.AppendChild(newNode);
                XMLAddOns.RemoveChild(OldNode);

            }
        }

        public static void GetAddOnSettings(string Clsid){

        }
  }
}
