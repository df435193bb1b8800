/*
 * Builds an XML group-policy report by loading an embedded report skeleton, then walking an
 * embedded template of registry keys and values, reading each one from the local registry and
 * appending the values it finds under the skeleton's RegDump node. Create must run before Save,
 * because it loads the skeleton and caches the RegDump node that CreateGpReport writes into. Save
 * writes the document to Path plus FileName and copies an embedded XSLT stylesheet beside it.
 * State shared across calls is the report document and the two cached nodes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.ComponentModel;

namespace iedigest
{
    internal class CreateGPReport
    {
        #region Variables

        //Referenced Registry Hives
        protected const string HKCU = @"HKEY_CURRENT_USER";
        protected const string HKLM = @"HKEY_LOCAL_MACHINE";
        protected const string HKCR = @"HKEY_CLASSES_ROOT";

        /// <summary>
        /// Create loads the skeleton into this document and Save writes it out, so one instance
        /// holds one report.
        /// </summary>
        private XmlDocument XmlGPReport = new XmlDocument();
        private XmlNode XMLDataCollectors;
        private XmlNode XMLRegDump;

        #endregion

        public string FileName { get; set; }

        public string Path { get; set; }

        public CreateGPReport()
        {
        }

        public bool Create()
        {
            #region Create Regkeyxml

            const string TEMPLATE_RESOURCE_NAME = @"iedigest.Resources.gpreport.xml";
            Stream template = Assembly.GetExecutingAssembly().GetManifestResourceStream(TEMPLATE_RESOURCE_NAME);
            XmlGPReport.Load(template);
            template.Close();

            XMLDataCollectors = XmlGPReport.SelectSingleNode(@"//DataCollectors");
            // Uses the first DataCollector element; if the skeleton lacks Data or RegDump there,
            // the chained calls throw NullReferenceException.
            XMLRegDump = XMLDataCollectors.SelectNodes("DataCollector")[0].SelectSingleNode("Data").SelectSingleNode("RegDump");

            CreateGpReport();
            #endregion
            return true;
        }

        private void CreateGpReport()
        {
            XmlDocument xmlTemplate = new XmlDocument();
            XmlNodeList xmlNodeList, xmlChildNodes;
            XmlNode xmlRegKeyNode, xmlRegDump;
            string keyValue = "";
            string xmlKeyName, xmlValueName, xmlPolicyID, xmlDisplayName, xmlValueData;

            const string TEMPLATE_RESOURCE_NAME = @"iedigest.Resources.gpreportTemplate.xml";
            Stream template = Assembly.GetExecutingAssembly().GetManifestResourceStream(TEMPLATE_RESOURCE_NAME);
            xmlTemplate.Load(template);
            template.Close();

            //Get the list
            xmlNodeList = xmlTemplate.SelectNodes(@"//Regkey");

            foreach (XmlNode xmlListNode in xmlNodeList)
            {
                if (xmlListNode.HasChildNodes)
                {
                    // The full key path is read from the first attribute by position, not by name.
                    xmlKeyName = xmlListNode.Attributes[0].Value;

                    //Replace registry hive names so we can use Microsoft.Win32.Registry to parse the registry
                    if (xmlKeyName.Contains(HKLM))
                    {
                        keyValue = HKLM;
                    }
                    // The checks run in order, so when a path contains several hive names the
                    // later match wins: HKCU over HKCR over HKLM.
                    if (xmlKeyName.Contains(HKCR))
                    {
                        keyValue = HKCR;
                    }
                    if (xmlKeyName.Contains(HKCU))
                    {
                        keyValue = HKCU;
                    }
                    // Drops everything through the first backslash, e.g.
                    // HKEY_LOCAL_MACHINE\Software\X becomes Software\X; with no backslash, IndexOf
                    // gives -1 and Remove(0, 0) leaves the path whole.
                    xmlKeyName = xmlKeyName.Remove(0, xmlKeyName.IndexOf(@"\") + 1);

                    RegistryKey subRegistryKey;
                    // OpenSubKey opens read-only and returns null for a missing key; an unmatched
                    // hive also gives null, so the entry is skipped.
                    switch (keyValue)
                    {
                        case HKCR:
                            subRegistryKey = Registry.ClassesRoot.OpenSubKey(xmlKeyName);
                            break;
                        case HKLM:
                            subRegistryKey = Registry.LocalMachine.OpenSubKey(xmlKeyName);
                            break;
                        case HKCU:
                            subRegistryKey = Registry.CurrentUser.OpenSubKey(xmlKeyName);
                            break;
                        default:
                            subRegistryKey = null;
                            break;
                    }


                    if (subRegistryKey != null)
                    {
                        xmlChildNodes = xmlListNode.ChildNodes;
                        foreach (XmlNode xmlChildNode in xmlChildNodes)
                        {
                            // Child attributes are read by position: 0 is the value name, 1 the
                            // policy ID, 2 the display name.
                            xmlPolicyID = xmlChildNode.Attributes[1].Value;
                            if (xmlPolicyID == "0")
                            {
                                // A policy ID of "0" stops processing of all remaining values
                                // under this key, not just this one.
                                break;
                            }
                            // Values absent from the registry produce no output.
                            if (subRegistryKey.GetValue(xmlChildNode.Attributes[0].Value) != null)
                            {
                                #region Create Node
                                xmlValueData = Globals.RegistryValueText(subRegistryKey.GetValue(xmlChildNode.Attributes[0].Value));
                                xmlValueName = xmlChildNode.Attributes[0].Value;
                                xmlDisplayName = xmlChildNode.Attributes[2].Value;

                                // Each found value gets its own RegKey element, so two values
                                // under one key yield two sibling RegKey elements with the same
                                // Name.
                                xmlRegKeyNode = XMLRegDump.AppendChild(XmlGPReport.CreateElement("RegKey"));
                                // The name is rebuilt from the hive and the trimmed path, e.g.
                                // HKEY_CURRENT_USER plus Software\X gives
                                // HKEY_CURRENT_USER\Software\X.
                                xmlRegKeyNode.Attributes.Append(XmlGPReport.CreateAttribute("Name")).InnerText = keyValue + @"\" + xmlKeyName;
                                xmlRegDump = xmlRegKeyNode.AppendChild(XmlGPReport.CreateElement("RegValue"));
                                xmlRegDump.Attributes.Append(XmlGPReport.CreateAttribute("Name")).InnerText = xmlValueName;
                                xmlRegDump.Attributes.Append(XmlGPReport.CreateAttribute("Value")).InnerText = xmlValueData;
                                xmlRegDump.Attributes.Append(XmlGPReport.CreateAttribute("PolicyID")).InnerText = xmlPolicyID;
                                xmlRegDump.Attributes.Append(XmlGPReport.CreateAttribute("DisplayName")).InnerText = xmlDisplayName;
                                #endregion
                            }
                        }
                        subRegistryKey.Close();
                    }
                }
            }
        }

        public bool Save()
        {
            try
            {
                // The strings are joined directly, so Path must end with a separator for the file
                // to land inside that folder.
                XmlGPReport.Save(Path + FileName);
            }
            catch
            {
                // On any save failure the method returns false and no stylesheet is written.
                return false;
            }

            const string TEMPLATE_RESOURCE_NAME = @"iedigest.Resources.gpreport.xslt";
            Stream xsltStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TEMPLATE_RESOURCE_NAME);
            // The stylesheet always goes to GPReport.xslt in the same folder, and FileMode.Create
            // replaces any existing file.
            Stream writeStream = new FileStream(Path + @"GPReport.xslt", FileMode.Create);
            byte[] buffer = new byte[4096];
            int bytesRead;

            try
            {
                // Copies in 4096-byte chunks until Read returns 0 at the end of the resource.
                while ((bytesRead = xsltStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writeStream.Write(buffer, 0, bytesRead);
                }
            }
            finally
            {
                // Both streams are closed even if copying throws, but that exception still
                // propagates instead of producing false.
                writeStream.Close();
                xsltStream.Close();
            }
            return true;
        }
    }
}
