/*
 * Holds settings shared by the report classes and builds a .reg export of the included registry
 * keys. CreateMain carries the output Path and FileName and loads the include and exclude key
 * lists from an embedded XML resource into Globals. CreateReg reads Globals.RegistryKeyIncludeList
 * in its constructor, so those lists must be filled first. It walks each included key and its
 * subkeys, skipping excluded ones, and appends each key's values in .reg syntax to a StringBuilder
 * that Save writes to Path + FileName. Resource1 lazily creates and caches a ResourceManager for
 * the assembly's Resource1 resources.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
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
	#region iedigest classes
	/// <summary>
	/// Base of Compare and CreateReg, both of which read Path and FileName from it.
	/// </summary>
	public class CreateMain
    {
        public struct FileInformation { public string ProcessID, FileName, FileVersion, FileLength, FileDescription, ProductVersion, ProductName;
            public FileInformation(string ProcessID, string FileName, string FileVersion, string FileLength, string FileDescription, string ProductVersion, string ProductName)
            {
                this.ProcessID = ProcessID; this.FileName = FileName; this.FileVersion = FileVersion; this.FileLength = FileLength; this.FileDescription = FileDescription; this.ProductVersion = ProductVersion;
                this.ProductName = ProductName; }
        }

        #region Properties
        /// <summary>
		/// Gets/Sets the XML document.
		/// </summary>
		public XmlDocument XmlDoc {get; set;}
		/// <summary>
		/// Gets/Sets the IE monitor Config file
		/// </summary>
		public string ConfigurationFile {get; set;}
		/// <summary>
        /// Gets/Sets the name of the file (does not include the path)
		/// </summary>
		public string FileName {get; set;}
		/// <summary>
		/// Gets/Sets the path
		/// </summary>
		public string Path {get; set;}
		/// <summary>
		/// Gets/Sets the registry includelist
		/// </summary>
		public System.Collections.ArrayList Include {get; set;}
		/// <summary>
		/// Gets/Sets the registry excludelist
		/// </summary>
		public System.Collections.ArrayList Exclude {get; set;}
		/// <summary>
		/// Gets/Sets the StartURL
		/// </summary>
		public string StartURL {get; set;}
		/// <summary>
		/// Gets/Sets the IEWait
		/// </summary>
		public int IEWait { get; set; }

        /// <summary>
        /// Gets/Sets the DataCollectorMatrix
        /// </summary>
        public int DataCollectorMatrix { get; set; }
		#endregion
		/*
		 * Methods
		 * */
		#region Methods
        public void CreateIncExRegKeyList(string ConfigurationFile)
        {
            // Read regkeys from the embedded resource and add to a list
            Stream ResourceStreamPointer;

            // The parameter, not the ConfigurationFile property, names the manifest resource to
            // read.
            ResourceStreamPointer = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ConfigurationFile);
            
            // Both global lists are cleared first, so each call replaces their contents.
            Globals.RegistryKeyIncludeList.Clear();
            Globals.RegistryKeyExcludeList.Clear();

            XmlDocument XFragments = new XmlDocument();
            XFragments.Load(ResourceStreamPointer);
            ResourceStreamPointer.Close();

            foreach (XmlNode XReg in XFragments.SelectNodes("//key"))
            {
                // A key element's parent names its base key, and its grandparent decides the list.
                // Text Software\X inside include/HKEY_CURRENT_USER adds (HKEY_CURRENT_USER,
                // Software\X) to the include list. Keys under any other grandparent are ignored.
                switch (XReg.ParentNode.ParentNode.Name)
                {
                    case "include":
                        Globals.RegistryKeyIncludeList.Add(new Globals.RegistryKeyStruct(XReg.ParentNode.Name, XReg.InnerText));
                        break;
                    case "exclude":
                        Globals.RegistryKeyExcludeList.Add(new Globals.RegistryKeyStruct(XReg.ParentNode.Name, XReg.InnerText));
                        break;
                }

            }
        }

        #endregion
    }

	/*
	 * Creates a .reg file from the registry include list
	 * */
	public class CreateReg : CreateMain
	{
		private const string CRLF = "\r\n";
		/// <summary>
		/// Accumulates the whole export; the constructor fills it and Save writes it.
		/// </summary>
		private StringBuilder Registry = new StringBuilder("");

		public CreateReg(CheckedListBox Include, CheckedListBox Exclude)
		{
			// All registry reading happens here, at construction.
			foreach (Globals.RegistryKeyStruct IncludeKey in Globals.RegistryKeyIncludeList)
			{
				KeyDump(IncludeKey.BaseKey, IncludeKey.Key);
			}
		}

		public bool Save()
		{
			try
			{
				// Path and FileName are joined with no separator, so Path must already end in a
				// backslash.
				// The header line plus the added CRLF leaves a blank line before the first key
				// section, the layout regedit expects in a version 5 file.
				using (StreamWriter RegWriter = File.CreateText(Path + FileName))
				{
					RegWriter.WriteLine("Windows Registry Editor Version 5.00" + CRLF);
					RegWriter.Write(Registry.ToString());
					RegWriter.WriteLine(CRLF);
				}
			}
			catch
			{
				// Any failure to create or write the file gives false.
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes a key's section and then recurses into each subkey, so parents precede children.
		/// A key equal to an exclude entry is skipped along with its whole subtree, and a key that
		/// cannot be opened is skipped.
		/// </summary>
		private void KeyDump(string RegBaseKey, string RegKey)
		{
			Globals.RegistryKeyStruct CurrentKey = new Globals.RegistryKeyStruct(RegBaseKey, RegKey);
			if (Globals.RegistryKeyExcludeList.Contains(CurrentKey)) return;
			RegistryKey OpenedKey = Globals.CreateBaseKey(RegBaseKey, RegKey);
			if (OpenedKey == null) return;
			// Subkey names are read and the handle closed before recursing, so no handle stays
			// open across deeper levels.
			string[] SubKeyNames = OpenedKey.GetSubKeyNames();
			OpenedKey.Close();
			DumpValues(RegBaseKey, RegKey);
			foreach (string SubKeyName in SubKeyNames)
			{
				KeyDump(RegBaseKey, RegKey + "\\" + SubKeyName);
			}
		}

		private void DumpValues(string RegBaseKey, string RegKey)
		{
			string ValueName, ValueData, ValueType, QWordHex;
			StringBuilder BinaryData = new StringBuilder("");
			string[] MultiStrings;
			byte[] BinaryValue;
			int LineLength;
			int MaxLineLength = 79;
			Registry.Append("[" + RegBaseKey + "\\" + RegKey + "]" + CRLF);
			RegistryKey OpenedKey = Globals.CreateBaseKey(RegBaseKey, RegKey);
			string[] ValueNames = OpenedKey.GetValueNames();
			for (int i = 0; i < ValueNames.Length; i++)
			{
				ValueName = ValueNames[i];
				// The default value, which has an empty name, is written as @; backslashes in
				// other names are doubled.
				if (ValueName == "") ValueName = "@";
				ValueName = ValueName.Replace("\\", "\\\\");
				ValueType = OpenedKey.GetValueKind(ValueNames[i]).ToString();
				try
				{
					// Environment references such as %SystemRoot% stay unexpanded, and a read
					// failure leaves the data empty.
					ValueData = OpenedKey.GetValue(ValueNames[i], null, RegistryValueOptions.DoNotExpandEnvironmentNames).ToString();
				}
				catch
				{
					ValueData = "";
				}
				switch (ValueType)
				{
					case "String":
						ValueType = "";
						ValueData = ValueData.Replace("\\", "\\\\");
						ValueData = ValueData.Replace("\"", "\\\"");
						ValueData = "\"" + ValueData + "\"";
						break;
					case "ExpandString":
						// Written as UTF-16 little-endian bytes, low byte then high byte per
						// character, with a terminating NUL added. A gives 41,00 and the NUL gives
						// 00,00.
						ValueType = "hex(2):";
						string ExpandString = ValueData + Convert.ToChar(0).ToString();
						ValueData = "";
						// LineLength starts at the name plus two quotes and = plus the type text.
						// Whenever another xx, would pass 79 characters, the line is continued
						// with a backslash and a new line indented by two spaces.
						LineLength = ValueNames[i].Length + 3 + ValueType.Length;
						foreach (char Character in ExpandString)
						{
							if (LineLength + 3 > MaxLineLength) { ValueData += "\\" + CRLF + "  "; LineLength = 2; }
							LineLength += 3;
							ValueData = ValueData + ((int)Character & 0xFF).ToString("x").PadLeft(2, '0') + ",";
							if (LineLength + 3 > MaxLineLength) { ValueData += "\\" + CRLF + "  "; LineLength = 2; }
							ValueData = ValueData + ((int)Character >> 8).ToString("x").PadLeft(2, '0') + ",";
							LineLength += 3;
						}
						ValueData = ValueData.Remove(ValueData.Length - 1);
						break;
					case "MultiString":
						ValueType = "hex(7):";
						ValueData = "";
						MultiStrings = (string[])OpenedKey.GetValue(ValueNames[i]);
						if (MultiStrings.Length == 0)
						{
							ValueData = "00,00";
							break;
						}
						// Each string gets a NUL and the last gets a second one to close the list,
						// so [a, b] becomes 61,00,00,00,62,00,00,00,00,00. An empty list is
						// written as 00,00.
						for (int j = 0; j < MultiStrings.Length; j++)
						{
							MultiStrings[j] += Convert.ToChar(0).ToString();
						}
						MultiStrings[MultiStrings.Length - 1] += Convert.ToChar(0).ToString();
						LineLength = ValueNames[i].Length + 3 + ValueType.Length;
						foreach (string MultiString in MultiStrings)
						{
							foreach (char Character in MultiString)
							{
								if (LineLength + 3 > MaxLineLength) { ValueData += "\\" + CRLF + "  "; LineLength = 2; }
								LineLength += 3;
								ValueData = ValueData + ((int)Character & 0xFF).ToString("x").PadLeft(2, '0') + ",";
								if (LineLength + 3 > MaxLineLength) { ValueData += "\\" + CRLF + "  "; LineLength = 2; }
								ValueData = ValueData + ((int)Character >> 8).ToString("x").PadLeft(2, '0') + ",";
								LineLength += 3;
							}
						}
						ValueData = ValueData.Remove(ValueData.Length - 1);
						break;
					case "DWord":
						ValueType = "dword:";
						// 255 gives 000000ff; a negative int gives its eight-digit two's
						// complement.
						ValueData = Convert.ToInt32(ValueData).ToString("x");
						ValueData = ValueData.PadLeft(8, '0');
						break;
					case "QWord":
						ValueType = "hex(b):";
						QWordHex = Convert.ToInt64(ValueData).ToString("x").PadLeft(16, '0');
						ValueData = "";
						// The 16 hex digits are taken in pairs from the end, giving little-endian
						// bytes: 0x0102 becomes 02,01,00,00,00,00,00,00.
						while (QWordHex.Length > 0)
						{
							ValueData = ValueData + QWordHex.Substring(QWordHex.Length - 2) + ",";
							QWordHex = QWordHex.Remove(QWordHex.Length - 2);
						}
						ValueData = ValueData.Remove(ValueData.Length - 1);
						break;
					case "Binary":
						ValueType = "hex:";
						BinaryValue = (byte[])OpenedKey.GetValue(ValueNames[i]);
						ValueData = "";
						LineLength = ValueNames[i].Length + 3 + ValueType.Length;
						// The shared builder is reset for each binary value. A null or empty value
						// leaves hex: with no bytes.
						BinaryData.Length = 0;
						if (BinaryValue != null)
						{
							foreach (byte Data in BinaryValue)
							{
								if (LineLength + 3 > MaxLineLength) { BinaryData.Append("\\" + CRLF + "  "); LineLength = 2; }
								LineLength += 3;
								BinaryData.Append(Data.ToString("x").PadLeft(2, '0') + ",");
							}
							ValueData = BinaryData.ToString();
						}
						if (ValueData.Length > 0) ValueData = ValueData.Remove(ValueData.Length - 1);
						break;
					// A value of no kind or an unknown kind is written as hex(0): with its bytes, where
					// the registry gives them, on one line.
					case "None":
					case "Unknown":
						ValueType = "hex(0):";
						BinaryValue = OpenedKey.GetValue(ValueNames[i]) as byte[];
						ValueData = (BinaryValue == null) ? "" : BitConverter.ToString(BinaryValue).Replace("-", ",").ToLower();
						break;
					default:
						break;
				}
				// Named values are quoted; the default value stays a bare @.
				if (ValueName != "@") ValueName = "\"" + ValueName + "\"";
				Registry.Append(ValueName + "=" + ValueType + ValueData + CRLF);
			}
			OpenedKey.Close();
			// A blank line ends each key section.
			Registry.Append(CRLF);
		}
	}

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class Resource1
	{
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resource1() {
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				// Created on first use and then cached in the static field.
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("iedigest.Resource1", typeof(Resource1).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
	}
	#endregion
}
