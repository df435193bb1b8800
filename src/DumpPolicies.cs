/*
 * Reports the policy registry values listed in the embedded gpreportTemplate.xml as Policy
 * elements under the report's //Policies node. For each template Regkey that has children,
 * CreateXML works out the hive from the path and opens the key read-only. It writes one Policy,
 * with a RegValue attribute element, for each listed value that exists and whose group is not "0".
 * The Policy elements are then reordered alphabetically by display name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Microsoft.Deployment.Compression.Zip;
using System.Security.AccessControl;
using System.Security.Principal;


using System.Security;


namespace iedigest
{
    public static class DumpPolicies
    {



        private const string HKCU = "HKEY_CURRENT_USER";
        private const string HKLM = "HKEY_LOCAL_MACHINE";
        private const string HKCR = "HKEY_CLASSES_ROOT";

        public static void CreateXML(XmlDocument MainXmlDoc)
        {
            XmlNode XMLPolicies;
            ArrayList DisplayNames = new ArrayList();
            bool isIE = false;
            string FoundPolicyKey = "";
            string SourceKey;
            string DisplayName;
            string RegValueName;
            string RegValue;
            string Group;
            
            //Read the Regkey embedded resource into mydoc
            string RegKeyResource = "iedigest.Resources.gpreportTemplate.xml";
            Stream regKeys = Assembly.GetExecutingAssembly().GetManifestResourceStream(RegKeyResource);
            XmlDocument MyDoc = new XmlDocument();
            MyDoc.Load(regKeys);
            regKeys.Close();
            
            //search for policy setting paths 
            XMLPolicies = MainXmlDoc.SelectSingleNode("//Policies");
            foreach (XmlNode regkeyPath in MyDoc.SelectNodes("//Regkey"))
            {
                // attempt to obtain the registry key 
                if (regkeyPath.HasChildNodes)
                {
                    // The template's first attribute holds the full path, such as
                    // "HKEY_LOCAL_MACHINE\Software\Policies\X". The checks run HKLM, HKCR, then
                    // HKCU, so a later match wins. A path naming none of them keeps the hive found
                    // for the previous Regkey; on the first Regkey that leaves the hive empty, and
                    // no key is opened.
                    SourceKey = regkeyPath.Attributes[0].Value;
                    if (SourceKey.Contains(HKLM))
                    {
                        FoundPolicyKey = HKLM;
                    }
                    if (SourceKey.Contains(HKCR))
                    {
                        FoundPolicyKey = HKCR;
                    }
                    if (SourceKey.Contains(HKCU))
                    {
                        FoundPolicyKey = HKCU;
                    }

                    // Drops everything up to and including the first backslash, so the example
                    // becomes "Software\Policies\X". A path with no backslash is kept whole,
                    // because IndexOf returns -1 and nothing is removed.
                    SourceKey = SourceKey.Remove(0, SourceKey.IndexOf(@"\") + 1);

                    // Case-sensitive substring test on the hive-relative path.
                    isIE = SourceKey.Contains("Internet Explorer") || SourceKey.Contains("Internet Settings");

                    RegistryKey regKey = null;

                    switch (FoundPolicyKey)
                    {

                        case HKCR:
                            regKey = Registry.ClassesRoot.OpenSubKey(SourceKey);
                            break;
                        case HKLM:
                            // Only the HKLM open is guarded, and a failure there is treated like a
                            // missing key.
                            try
                            {
                                regKey = Registry.LocalMachine.OpenSubKey(SourceKey);
                            }
                            catch
                            {
                                regKey = null;
                            }
                            break;
                        case HKCU:
                            regKey = Registry.CurrentUser.OpenSubKey(SourceKey);
                            break;

                    }

                    if (regKey != null)
                    {

                        foreach (XmlNode regkeyValue in regkeyPath.ChildNodes)
                        {

                            // Child attributes are read by position: [0] is the value name, [1]
                            // the group, [2] the display name. Group "0" marks a value to leave
                            // out, and values absent from the key are skipped as well.
                            Group = regkeyValue.Attributes[1].Value;
                            // check that this value should be included
                            // if so get the value and add to XML Attributes
                            if (Group != "0" && regKey.GetValue(regkeyValue.Attributes[0].Value) != null)
                            {


                                RegValue = Globals.RegistryValueText(regKey.GetValue(regkeyValue.Attributes[0].Value));
                                RegValueName = regkeyValue.Attributes[0].Value;
                                
                                DisplayName = regkeyValue.Attributes[2].Value;
                                //populate XML into MAIN DOC
                                XmlNode XMLPolicy = XMLPolicies.AppendChild(MainXmlDoc.CreateElement("Policy"));
                                XMLPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = Group;
                                XMLPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("DisplayName")).InnerText = DisplayName;
                                XMLPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("RegistryKey")).InnerText = FoundPolicyKey + @"\" + SourceKey;
                                XMLPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("RegValueName")).InnerText = RegValueName;
                                XMLPolicy.Attributes.Append(MainXmlDoc.CreateAttribute("isIE")).InnerText = isIE.ToString();

                                XmlNode XMLProperty = XMLPolicy.AppendChild(MainXmlDoc.CreateElement("PolicyAttribute"));
                                XMLProperty.Attributes.Append(MainXmlDoc.CreateAttribute("Name")).InnerText = "RegValue";
                                XMLProperty.InnerText = RegValue;

                                // DisplayNames gets one entry per Policy written, which the
                                // reordering below relies on.
                                DisplayNames.Add(DisplayName);
                            }
                        }
                        regKey.Close();
                    }
                }
            }

            // Sort the policies by alphabetical order
            DisplayNames.Sort();

            // Same move-to-end reordering as for add-ons: each sorted display name moves the first
            // Policy still carrying it to the end, so the elements finish in alphabetical order.
            foreach (string curPolicy in DisplayNames)
            {
                XmlNode OldNode = null;
                foreach (XmlNode candidate in XMLPolicies.SelectNodes("Policy"))
                {
                    XmlAttribute displayNameAttribute = candidate.Attributes["DisplayName"];
                    if (displayNameAttribute != null && displayNameAttribute.Value == curPolicy)
                    {
                        OldNode = candidate;
                        break;
                    }
                }
                XmlNode newNode = OldNode.Clone();
                XMLPolicies.AppendChild(newNode);
                XMLPolicies.RemoveChild(OldNode);
            }
        }
    }
}
