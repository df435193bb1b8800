/*
 * Gathers diagnostic data about Windows and Internet Explorer: OS and browser version facts,
 * registry values reported as warnings, the modules loaded into a freshly started browser process,
 * and the current user's proxy configuration decoded from a binary registry value. The constructor
 * runs GetSystemSettings, which sets OSMajorVersion and IEMajorVersion, and GetSystemWarnings,
 * GetProcessModules and UACEnabledOS branch on those fields. Results come back as ArrayLists of
 * the nested structs, while some findings go into static state on Globals and Program, such as
 * IEHarden, IEIs64Bit, ProxyInformation, IEVersion and ProcessID. The module walk starts
 * Program.ProcessName and waits, switches to a child iexplore.exe found through WMI, lists modules
 * through psapi and reads version resources through version.dll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Management;
using System.Drawing;
using System.Text;

namespace iedigest
{
    partial class DumpSysInfo
    {

        // file version information https://msdn.microsoft.com/de-de/library/windows/desktop/ms724429(v=vs.85).aspx
        [DllImport("version.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetFileVersionInfoExW(int dwFlags, string lptstrFilename, uint dwHandle, int dwLen, byte[] lpData);

        /// <summary>
        /// Returns the buffer size the version resource needs, or 0 when there is none;
        /// GetFileVersion uses it to size the array it passes to GetFileVersionInfoExW.
        /// </summary>
        [DllImport("version.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetFileVersionInfoSizeExW(uint dwFlags, string lptstrFilename, out uint handle);

        /// <summary>
        /// Overload that hands back a pointer into pBlock; GetFileVersion uses it for string values
        /// such as FileVersion and reads them with PtrToStringAnsi.
        /// </summary>
        [DllImport("version.dll")]
        public static extern bool VerQueryValue(byte[] pBlock, String pSubBlock, out IntPtr lplpBuffer, out uint len);

        /// <summary>
        /// Overload with a short pointer, so the Translation table can be read as 16-bit words:
        /// language first, code page second.
        /// </summary>
        [DllImport("version.dll")]
        public unsafe static extern bool VerQueryValue(byte[] pBlock, String pSubBlock, out short* pValue, out uint len);

        // access proc information https://msdn.microsoft.com/en-us/library/windows/desktop/ms682633%28v=vs.85%29.aspx
        [DllImport("psapi.dll")]
        public static extern bool EnumProcessModulesEx(IntPtr hProcess, [In][Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)]
        IntPtr[] lphModule, int cb, [Out][MarshalAs(UnmanagedType.U4)] out int lpcbNeeded, uint dwFilterFlag);

        /// <summary>
        /// Writes the module's full path into lpBaseName, up to nSize characters, and returns the
        /// copied length, or 0 on failure.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Used instead of EnumProcessModulesEx when the OS major version is 5 or lower.
        /// </summary>
        [DllImport("psapi.dll")]
        public static extern bool EnumProcessModules(IntPtr hProcess, [In][Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)]
        IntPtr[] lphModule, int cb, [Out][MarshalAs(UnmanagedType.U4)] out int lpcbNeeded);

        // access proc ids and handles https://msdn.microsoft.com/en-us/library/windows/desktop/ms633522%28v=vs.85%29.aspx
        [DllImport("User32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        
        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero handle has to be released with CloseHandle.
        /// </summary>
        [DllImport("kernel32")]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr hObject);

        // access proxy informations https://msdn.microsoft.com/en-us/library/windows/desktop/aa384007%28v=vs.85%29.aspx
        [DllImport("jsproxy.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool InternetInitializeAutoProxyDll(int dwReserved, string lpszDownloadedTempFile, string lpszMime, Object lpAutoProxyCallbacks, Object lpAutoProxyScriptBuffer);

        /// <summary>
        /// GetProxy calls this only after InternetInitializeAutoProxyDll has loaded a script.
        /// </summary>
        [DllImport("jsproxy.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool InternetGetProxyInfo([MarshalAs(UnmanagedType.LPStr)]String url, int urllength, [MarshalAs(UnmanagedType.LPStr)]String hostname, int hostnamelength, out System.Text.StringBuilder pointer, out int pointerlength);

        /// <summary>
        /// Passed as the command-line argument when GetProcessModules launches iexplore.
        /// </summary>
        public string StartURL { get; set; }
        /// <summary>
        /// Seconds to wait after launch before the modules are read; GetProcessModules clamps it to
        /// 1..10 and writes the clamped value back here.
        /// </summary>
        public int ProcessWait { get; set; }

        /* start of Object definition    */
        public struct SystemInformation
        {
            /// <summary>
            /// One name/value line of system facts, for example Type "_OS Version" with the OS
            /// version string.
            /// </summary>
            public string Type, Value;
            public SystemInformation(string Type, string Value)
            {
                this.Type = Type;
                this.Value = Value;
            }
        };

        public struct SystemWarning
        {
            /// <summary>
            /// In GetSystemWarnings a template has Value null and is copied with the value read
            /// once found. A null Name means only the key's existence is tested.
            /// </summary>
            public string RegistryKey, Name, Value, Description;
            public SystemWarning(string RegistryKey, string Name, string Value, string Description)
            {
                this.RegistryKey = RegistryKey;
                this.Name = Name;
                this.Value = Value;
                this.Description = Description;
            }
        };

        public struct FileInformation
        {
            /// <summary>
            /// All fields except Is3rdParty are kept as strings.
            /// </summary>
            public string ProcessID, FileName, FileVersion, FileLength, FileDescription, ProductName;
            public Boolean Is3rdParty;
            public FileInformation(string ProcessID, string FileName, string FileVersion, string FileLength, string FileDescription, string ProductName, Boolean Is3rdParty)
            {
                this.ProcessID = ProcessID;
                this.FileName = FileName;
                this.FileVersion = FileVersion;
                this.FileLength = FileLength;
                this.FileDescription = FileDescription;
                this.ProductName = ProductName;
                this.Is3rdParty = Is3rdParty;
            }
        };

        /// <summary>
        /// Both stay 0 until GetSystemSettings runs; the constructor calls it so that the warning
        /// checks, UACEnabledOS and the module walk see real versions.
        /// </summary>
        private int OSMajorVersion = 0, IEMajorVersion = 0;
        /// <summary>
        /// Flag for the Ex version APIs to ask for the language-neutral version resource.
        /// </summary>
        public const uint FILE_VER_GET_NEUTRAL = 0x00000002;
        /// <summary>
        /// Asks EnumProcessModulesEx for both 32-bit and 64-bit modules.
        /// </summary>
        public const uint LIST_MODULES_ALL = 0x03;
        /// <summary>
        /// Access mask requested from OpenProcess before module enumeration.
        /// </summary>
        public const uint PROCESS_ALL_ACCESS = 0x1F0FFF;

        // http://www.w3.org/TR/xml/#charsets
        public Predicate<char> isValidXML = delegate(char value)
        {
            // Accepts tab, LF, CR, 0x20-0xD7FF and 0xE000-0xFFFD. Other control characters, lone
            // surrogate halves, 0xFFFE and 0xFFFF fail, so Array.FindAll drops them from the
            // module strings.
            if (((value >= 0x20) && (value <= 0xD7FF)) || ((value >= 0xE000) && (value <= 0xFFFD))
                || (value == 0x9) || (value == 0xA) || (value == 0xD))
                return true;
            return false;
        };

        public DumpSysInfo()
        {
            // Run for its side effects on the version fields and Program.IEVersion; the returned
            // list is discarded.
            GetSystemSettings();
        }

        /// <summary>
        /// Reads a fixed list of registry values and returns one SystemWarning for each that is
        /// present, then adds specific checks: typelib registration, enhanced security, per-user
        /// proxy policy, zone counts and a .local file next to iexplore.exe.
        /// </summary>
        public ArrayList GetSystemWarnings()
        {
            ArrayList res = new ArrayList();
            ArrayList warnKeys = new ArrayList();

            String value = "";
            string key = "";
            string name = "";

            // http://support.microsoft.com/kb/71496/en
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main", "tabprocgrowth", null, "Tabprocgrowth has been set"));
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPer1_0Server", null, "MaxConnectionsPer1_0Server has been set"));
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPerProxy", null, "MaxConnectionsPerProxy has been set"));
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "MaxConnectionsPerServer", null, "MaxConnectionsPerServer has been set"));
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ReleaseSocketDuringAuth", null, "ReleaseSocketDuringAuth has been set"));
            if (IEMajorVersion < 9)
            {
                // The Urlmon and Wininet logging values are only checked when the IE major version
                // is below 9.
                warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "UrlmonControl", null, "Urlmon Logging has been enabled. This will probably affect performance and stabability if used with debug version of Urlmon"));
                warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "WininetControl", null, "Wininet Logging has been enabled. This will probably affect performance and stabability if used with debug version of Wininet"));
            }
            warnKeys.Add(new SystemWarning(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "Security_HKLM_only", null, "Security_HKLM_only has been set"));
            // With Name null, ReadRegistry returns "found" when the key exists, so this warning
            // carries Value "found".
            warnKeys.Add(new SystemWarning(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\Install\Software\Microsoft\Windows\CurrentVersion\Internet Settings", null, null, "Found Terminal Server shadow key entries"));

            foreach (SystemWarning sw in warnKeys)
            {
                // A missing key or value gives null, and the template is dropped; found values
                // produce a new warning holding the text read.
                value = ReadRegistry(sw.RegistryKey, sw.Name);
                if (value != null)
                {
                    res.Add(new SystemWarning(sw.RegistryKey, sw.Name, value, sw.Description));
                }
            }

            // Only for IE 7 and later. It warns when the default value of this typelib path does
            // not contain "ieframe.dll"; IndexOf here is case-sensitive.
            if (IEMajorVersion > 6)
            {
                key = @"HKCR\TypeLib\{EAB22AC0-30C1-11CF-A7EB-0000C05BAE0B}\1.1\0\win32";
                // An empty Name makes ReadRegistry read the key's default value.
                value = ReadRegistry(key, "");
                if (value != null)
                {
                    if (value.IndexOf("ieframe.dll") == -1)
                    {
                        // name is still "" at this point, so these warnings carry an empty Name.
                        res.Add(new SystemWarning(key, name, value, "Possibly wrong registration for IEFRAME.DLL"));
                    }
                }
            }

            key = @"HKCR\Interface\{332C4427-26CB-11D0-B483-00C04FD90119}\TypeLib";
            value = ReadRegistry(key, "");
            if (value != null)
            {
                // Warns when the TypeLib default value does not contain this GUID text; a missing
                // key adds nothing.
                if (value.IndexOf("3050F1C5-98B5-11CF-BB82-00AA00BDCE0B") == -1)
                {
                    res.Add(new SystemWarning(key, name, value, "Possibly wrong TypeLib registration"));
                }
            }

            // EnhancedSecurityConfiguration
            key = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap";
            value = ReadRegistry(key, "IEHarden");
            // Only the exact string "1" counts; it also sets Globals.IEHarden for other code to
            // read.
            if (value == "1")
            {
                Globals.IEHarden = true;
                res.Add(new SystemWarning(key, name, value, "IE Enhanced Security Configuration is active"));
            }

            key = @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
            value = ReadRegistry(key, "proxySettingsPeruser");
            // Warns only when the policy value is "0" and Globals.Is64Bit is set.
            if (value == "0")
            {
                if (Globals.Is64Bit)
                {
                    res.Add(new SystemWarning(key, name, value, "Proxy settings per user disabled on x64 system"));
                }
            }

            // more than 5
            key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones";
            // Counts the subkeys under Zones in HKCU and then HKLM, and adds a warning for each
            // hive with more than five. The Value reported is whatever the previous check left in
            // value.
            RegistryKey rootKey = Registry.CurrentUser;
            RegistryKey subKey = rootKey.OpenSubKey(key);
            if (subKey.SubKeyCount > 5)
            {
                   res.Add(new SystemWarning(key, name, value, "Found more than 5 security zones in HKCU"));
            }
            subKey.Close();
            key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones";
            rootKey = Registry.LocalMachine;
            subKey = rootKey.OpenSubKey(key);
            if (subKey.SubKeyCount > 5)
            {
                res.Add(new SystemWarning(key, name, value, "Found more than 5 security zones in HKLM"));
            }
            subKey.Close();

        // IE Path exists?
        key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE";
            // A missing Path value gives an "error" warning instead of the folder test.
            value = ReadRegistry(key, "Path");
            if (value == null)
	        {
                res.Add(new SystemWarning(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", "(Default)", "error", "Could not access IE path in registry"));
            }
            else 
	        {
                // Strips semicolons so the value can be used as a directory; for example
                // "C:\Program Files\Internet Explorer;" loses the trailing semicolon.
                value = value.Replace(";", "");
                bool lclExists = false;
                try
                {
                    // Any exception from GetFiles, such as a missing folder, a bad path or denied
                    // access, counts as no .local file.
                    string[] files = System.IO.Directory.GetFiles(value, @"iexplore.exe.local");
                    if (files.Length > 0)
                    {
                        lclExists = true;
                    }
                }
                catch {
                    lclExists = false;
                }

                if (lclExists)
                {
                    res.Add(new SystemWarning(@"", "", "", "Found iexplore.exe.local in Internet Exploer default folder!"));
                }
	        }
            return res;
        }

        /// <summary>
        /// Builds the list of OS and user facts. It also sets OSMajorVersion, IEMajorVersion and
        /// Program.IEVersion, which later methods depend on.
        /// </summary>
        public ArrayList GetSystemSettings()
        {
            ArrayList res = new ArrayList();
            OSMajorVersion = Environment.OSVersion.Version.Major;
            res.Add(new SystemInformation("_OS Version", Environment.OSVersion.VersionString));
            res.Add(new SystemInformation("_OS Name", GetOSProductName()));
            String iever = GetIEVersion();
            // Takes the text before the first dot as the major version, for example
            // "9.0.8112.16421" gives 9. A version string without a dot makes Substring throw.
            IEMajorVersion = Convert.ToInt32(iever.Substring(0, iever.IndexOf(".")));
            Program.IEVersion = IEMajorVersion;
            res.Add(new SystemInformation("_IE Version", GetIEVersion()));
            res.Add(new SystemInformation("_Machinename", Environment.MachineName));
            res.Add(new SystemInformation("_User", UserName));
            res.Add(new SystemInformation("_UAC enabled", (UACEnabledOS ? "yes" : "no")));
            res.Add(new SystemInformation("_64Bit", (IsOS64Bit ? "yes" : "no")));
            // Date and time use the current culture's short patterns.
            res.Add(new SystemInformation("Date", System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString()));

            return res;
        }

        // https://msdn.microsoft.com/en-us/library/microsoft.win32.registry%28v=vs.110%29.aspx
        private string GetOSProductName()
        {
            string version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

            RegistryKey key = Registry.LocalMachine.OpenSubKey(version);

            // A missing key or ProductName value throws here, because ToString is called on null.
            string productName = key.GetValue("ProductName").ToString();
            key.Close();
            return productName;
        }

        // https://msdn.microsoft.com/en-us/library/microsoft.win32.registry%28v=vs.110%29.aspx
        private string GetIEVersion()
        {

            // Prefers svcVersion and appends svcUpdateVersion as " Update: u". svcKBNumber is
            // added as " (k)" only when an update version is present. Without svcVersion the plain
            // Version value is used.
            string ieKeyPath = @"SOFTWARE\Microsoft\Internet Explorer";

            RegistryKey key = Registry.LocalMachine.OpenSubKey(ieKeyPath);

            String ver;
            if (key.GetValue("svcVersion") != null)
            {
                ver = key.GetValue("svcVersion").ToString();
                if (key.GetValue("svcUpdateVersion") != null)
                {
                    ver += " Update: " + key.GetValue("svcUpdateVersion").ToString();
                    if (key.GetValue("svcKBNumber") != null)
                    {
                        ver += " (" + key.GetValue("svcKBNumber").ToString() + ")";
                    }

                }
            }
            else
            {
                ver = key.GetValue("Version").ToString();
            }
            key.Close();
           return ver;
        }

        // name of the current user
        public string UserName
        {
            get
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.Identity.Name;
            }
        }

        public Boolean IsOS64Bit
        {
            get
            {
                return Is64BitIntern();
            }

        }

        /// <summary>
        /// Static, so it can be called without an instance. It reports the OS bitness, not the
        /// bitness of this process.
        /// </summary>
        public static Boolean Is64BitIntern()
        {
            Boolean Is64Bit = false;

            // The bitness of the OS, so a 32-bit build on 64-bit Windows reports it as 64-bit.
            if (Environment.Is64BitOperatingSystem) // 64 bit machine
            {
                Is64Bit = true;
            }
            return Is64Bit;
        }

        public string DesktopPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }

        /// <summary>
        /// Each read launches a new process and waits for it. It also sets Program.ProcessID and
        /// Globals.IEIs64Bit.
        /// </summary>
        public ArrayList IELoadedModules
        {
            get
            {
                return GetProcessModules();
            }

        }

        /// <summary>
        /// Launches the configured program, waits ProcessWait seconds, moves to a child
        /// iexplore.exe when one exists, and returns one FileInformation per loaded module with
        /// version, size, description, product and a third-party flag.
        /// </summary>
        private ArrayList GetProcessModules()
        {
            FileInformation field;
            field = new FileInformation();
            ArrayList res = new ArrayList();
            int iePID, childPID;
            // Progress starts at 30 and rises 0.2 per 100 ms tick; with ProcessWait 10 that is 100
            // ticks, so reports run from 30 to about 50.
            double progressStep = 30.0;

        // start Internet Explorer or passed executable and wait configurable time for loading the modules.
            Process proc = new Process();
            proc.StartInfo.FileName = Program.ProcessName;
            proc.StartInfo.UseShellExecute = true;

            // Only a program whose name contains "iexplore" gets the URL and the optional
            // minimized window. For IE 8 and later the arguments are replaced with "-nomerge "
            // plus the URL.
            if (proc.StartInfo.FileName.ToLower().Contains("iexplore")) 
            {
                proc.StartInfo.Arguments = StartURL;
                if (Globals.IEHideDuringModuleCollection)
                {
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
                if (IEMajorVersion > 7)
                {
                    proc.StartInfo.Arguments = "-nomerge " + StartURL; // merge = mutli-tab
                }
            }
            proc.Start();
            iePID = proc.Id;

            // Clamps the wait to 1..10 seconds and writes it back; for example 0 becomes 1 and 25
            // becomes 10.
            if (ProcessWait > 10)
            {
                ProcessWait = 10;
            }
            if (ProcessWait < 1)
            {
                ProcessWait = 1;
            }

            // ProcessWait times 10 ticks of 100 ms each. DoEvents keeps the message loop running
            // while this thread sleeps.
            for (int i = 0; i < (ProcessWait * 10); i++)
            {
                if (Program.ShowProgressBar && Program.ExportXMLThread.IsBusy)
                {
                    Program.ExportXMLThread.ReportProgress(Convert.ToInt32(progressStep));
                }
                progressStep += 0.2;
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
            }

        // determine secondary iexplore.exe PID from primary
            childPID = GetChildProcessID(iePID);
            if (childPID != 0)
            {
                iePID = childPID;
            }

            Program.ProcessID = iePID.ToString();

            // A main module path containing " (x86)" marks the browser as 32-bit. This has to be
            // set before the module walk, which reads Globals.IEIs64Bit to rewrite system paths.
            Globals.IEIs64Bit = ! System.Diagnostics.Process.GetProcessById(iePID).MainModule.FileName.Contains(" (x86)");


            // getting all modules
            List<string> procModule = GetProcessModules((uint)iePID, OSMajorVersion);

            FileVersionInfo myFileVersionInfo;
            FileInfo finfo;
            // run through all modules and get the version infos
            foreach (String fname in procModule)
            {
                // Any exception adds an entry with "n/a" fields and Is3rdParty true. field is one
                // reused struct and the ArrayList stores a boxed copy, so fields the catch does
                // not set keep the previous module's values.
                try
                {
                    myFileVersionInfo = FileVersionInfo.GetVersionInfo(fname);
                    finfo = new FileInfo(fname);
                    field.FileName = myFileVersionInfo.FileName;

                    // On OS major versions above 5 the version string comes from GetFileVersion;
                    // otherwise it comes from FileVersionInfo.
                    if (OSMajorVersion > 5)
                    {
                        field.FileVersion = GetFileVersion(fname);
                    }
                    else
                    {
                        field.FileVersion = myFileVersionInfo.FileVersion;
                    }

                    // Replaces the literal text "&#x0;" with a dot, then drops characters XML 1.0
                    // does not allow.
                    field.FileVersion = field.FileVersion.Replace("&#x0;", ".");
                    field.FileVersion = new string(Array.FindAll<char>(field.FileVersion.ToCharArray(), isValidXML)); // remove all invalid XML elements from file version

                    field.FileLength = (finfo.Length).ToString();
                    
                    field.FileDescription = myFileVersionInfo.FileDescription;
                    // A null FileDescription or ProductName throws on ToCharArray, which sends the
                    // module to the "n/a" branch.
                    field.FileDescription = new string(Array.FindAll<char>(field.FileDescription.ToCharArray(), isValidXML)); // remove all invalid XML elements from file description

                    field.ProductName = myFileVersionInfo.ProductName;
                    field.ProductName = new string(Array.FindAll<char>(field.ProductName.ToCharArray(), isValidXML)); // remove all invalid XML elements from ProductName

                    // A null CompanyName throws inside CheckFor3rdParty and also ends in the "n/a"
                    // branch.
                    field.Is3rdParty = CheckFor3rdParty(myFileVersionInfo.CompanyName);

                    field.ProcessID = iePID.ToString();

                    res.Add(field);
                }
                catch (Exception){
                    field.FileName = fname;
                    field.FileVersion = "n/a";
                    field.ProductName = "n/a";
                    field.Is3rdParty = true;
                    field.FileDescription = "n/a";
                    res.Add(field);
                }
            }
            // close IE again
            if (proc.HasExited == false)
            {
              proc.CloseMainWindow();
            }
            return res;
        }

        // read the file version string through the version API; "" when the file has no version resource
        public unsafe static string GetFileVersion(string FileName)
        {
            uint handle, len;
            int size = GetFileVersionInfoSizeExW(FILE_VER_GET_NEUTRAL, FileName, out handle);
            // 0 means the file has no version resource or could not be read.
            if (size <= 0)
            {
                return "";
            }
            byte[] data = new byte[size];
            short* translation;
            IntPtr version;
            if (!GetFileVersionInfoExW((int)FILE_VER_GET_NEUTRAL, FileName, 0, size, data)
                || !VerQueryValue(data, @"\VarFileInfo\Translation", out translation, out len) || len < 4)
            {
                return "";
            }
            // the first translation entry holds the language and the code page, for example 040904B0
            string subBlock = @"\StringFileInfo\" + translation[0].ToString("X4") + translation[1].ToString("X4") + @"\FileVersion";
            if (!VerQueryValue(data, subBlock, out version, out len))
            {
                return "";
            }
            // Reads a null-terminated ANSI string from the pointer VerQueryValue returned.
            return Marshal.PtrToStringAnsi(version);
        }

        // check whether the company name starts with Microsoft
        public static Boolean CheckFor3rdParty(String CompanyName)
        {
            Boolean res = true;
            if (CompanyName.StartsWith("Microsoft"))
            {
                res = false;
            }
            return res;
        }

        // Get secondary iexplore.exe process id from ParentProcessID
        static private int GetChildProcessID(int ParentProcessID)
        {
            const String ProcName = "iexplore.exe";

            String searchQuery = String.Format(
              @"select ProcessId, ParentProcessId from Win32_Process where Name='{0}'",
              ProcName);
            uint childProcessPid = 0;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(searchQuery))
            {
                using (var results = searcher.Get())
                {

                    foreach (ManagementObject mo in results)
                    {
                        // The UInt32 and int operands are both widened to long for the comparison.
                        if ((UInt32)mo["ParentProcessId"] == ParentProcessID)
                        {
                            childProcessPid = (UInt32)mo["ProcessId"];
                            break;
                        }

                    }
                }
            }

        return (int)childProcessPid;
        }


        
        // based on https://arstechnica.com/information-technology/2009/12/how-to-get-the-path-of-a-process-on-windows/
        public static List<String> GetProcessModules(uint processID, int OSVersion)
        {
            List<String> moduleList = new List<String>();

            String returnValue = "";
            try
            {
                IntPtr handle = OpenProcess(PROCESS_ALL_ACCESS, false, processID);

                if (handle != IntPtr.Zero)
                {
                    // first call for getting number of required modules
                    IntPtr[] lphModule = new IntPtr[0];
                    // The first call, with an empty array and cb 0, only fills lpcbNeeded.
                    // Dividing by IntPtr.Size gives the handle count, for example 1600 bytes on a
                    // 64-bit process gives 200.
                    int lpcbNeeded = 0;
                    try
                    {
                        if (OSVersion > 5)
                        {
                            EnumProcessModulesEx(handle, lphModule, 0, out lpcbNeeded, LIST_MODULES_ALL);
                            lphModule = new IntPtr[lpcbNeeded / IntPtr.Size];

                            // second call for getting module id's
                            EnumProcessModulesEx(handle, lphModule, lphModule.Length * IntPtr.Size, out lpcbNeeded, LIST_MODULES_ALL);

                        }
                        else // xp
                        {
                            EnumProcessModules(handle, lphModule, 0, out lpcbNeeded);
                            lphModule = new IntPtr[lpcbNeeded / IntPtr.Size];

                            // second call for getting module id's
                            EnumProcessModules(handle, lphModule, lphModule.Length * IntPtr.Size, out lpcbNeeded);
                        }

                    }
                    catch (EntryPointNotFoundException)
                    {
                        CloseHandle(handle);
                        return moduleList;
                    }

                    // run through all received module id's
                    for (int i = 0; i < lphModule.Length; i++)
                    {
                        // Paths longer than 256 characters come back cut to the buffer size.
                        StringBuilder sb = new StringBuilder(256);
                        if (GetModuleFileNameEx(handle, lphModule[i], sb, sb.Capacity) != 0)
                        {
                            returnValue = sb.ToString().ToLower();

                            // check if the path is correct
                            if (!Globals.IEIs64Bit)
                            {
                                returnValue = returnValue.Replace("system32", "SysWOW64");
                            }
                            returnValue = returnValue.Replace("syswow64", "SysWOW64");

                            if (!File.Exists(returnValue))
                            {
                                returnValue = sb.ToString().ToLower();
                            }
                            moduleList.Add(returnValue);  
                        }
                    }
                    // Sorted with the default culture-sensitive string comparison.
                    moduleList.Sort();
                    CloseHandle(handle);
                }
            }
            catch (Exception) {}
            
            return moduleList;
            
        }

        /// <summary>
        /// True for OS major version 6 or later; it reads OSMajorVersion, so it depends on
        /// GetSystemSettings having run.
        /// </summary>
        public Boolean UACEnabledOS
        {
            get
            {
                if (OSMajorVersion >= 6)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Decodes HKCU DefaultConnectionSettings into Globals.ProxyInformation in order. The
        /// layout read is: version, counter, flags, proxy length and text, bypass length and text,
        /// config URL length and text, discovery flags, last-good URL length and text, and an
        /// 8-byte FILETIME. Any exception ends parsing silently, keeping the fields already set.
        /// </summary>
        public void SetGlobalProxyInformation()
        {
            string reg_path = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
            string temp;
            int length, currentPos;
            string flagDesc = "";

            // setting up buffer 
            byte[] buffer = new byte[4];

            RegistryKey rk = Registry.CurrentUser.OpenSubKey(reg_path);
            try
            {
                // A missing key or value throws a NullReferenceException, which the empty catch
                // absorbs.
                byte[] DefaultConnectionSettings = (byte[])rk.GetValue("DefaultConnectionSettings", null, RegistryValueOptions.DoNotExpandEnvironmentNames);

                Array.Copy(DefaultConnectionSettings, 0, buffer, 0, 4);
                // Reversing the bytes and parsing them as hex reads a little-endian DWORD; for
                // example bytes 46 00 00 00 give "00000046 (70)".
                Array.Reverse(buffer);
                temp = BitConverter.ToString(buffer).Replace("-", "");
                temp +=" (" + int.Parse(temp, System.Globalization.NumberStyles.HexNumber) + ")";
                Globals.ProxyInformation.Version = temp;

                // uint8 4-7
                Array.Copy(DefaultConnectionSettings, 4, buffer, 0, 4);
                Array.Reverse(buffer);
                temp = BitConverter.ToString(buffer).Replace("-", "");
                temp += " (" + int.Parse(temp, System.Globalization.NumberStyles.HexNumber) + ")";

                Globals.ProxyInformation.CurrentSettingsVersion = temp;

                // uint32              8-11
                Array.Copy(DefaultConnectionSettings, 8, buffer, 0, 4);
                // Read directly as a little-endian Int32. For example 0x09 becomes "0x09
                // (AUTO_DETECT,DIRECT)".
                Globals.ProxyInformation.ProxyFlag = BitConverter.ToInt32(buffer, 0);
                if ((Globals.ProxyInformation.ProxyFlag & 8) == 8)
                {
                    flagDesc = "AUTO_DETECT,";
                }
                if ((Globals.ProxyInformation.ProxyFlag & 4) == 4)
                {
                    flagDesc += "AUTO_PROXY_URL,";
                }
                if ((Globals.ProxyInformation.ProxyFlag & 1) == 1)
                {
                    flagDesc += "DIRECT,";
                }
                if ((Globals.ProxyInformation.ProxyFlag & 2) == 2)
                {
                    flagDesc += "PROXY,";
                }
                // With none of bits 1, 2, 4 or 8 set, flagDesc is empty and Remove(-1) throws,
                // which skips the rest of the parsing.
                flagDesc = flagDesc.Remove(flagDesc.Length - 1);
                Globals.ProxyInformation.ProxyFlagString = "0x" + Globals.ProxyInformation.ProxyFlag.ToString("X").PadLeft(2, '0') + " (" + flagDesc + ")";
                flagDesc = "";

                // uint32              12-15
                Array.Copy(DefaultConnectionSettings, 12, buffer, 0, 4);
                Array.Reverse(buffer);
                // The proxy text starts at offset 16 and runs for length bytes.
                length = int.Parse(BitConverter.ToString(buffer).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                byte[] tb = new byte[length];
                Array.Copy(DefaultConnectionSettings, 16, tb, 0, length);
                // The text is reported only when the PROXY bit is set, but its bytes are still
                // counted so the later offsets stay aligned.
                if ((Globals.ProxyInformation.ProxyFlag & 2) == 2)
                {
                    Globals.ProxyInformation.Proxy = ByteArrayToString(tb);
                }
                else
	            {
                    Globals.ProxyInformation.Proxy = "not in use";
	            }

                // string
                currentPos = length + 16;
                Array.Copy(DefaultConnectionSettings, currentPos, buffer, 0, 4);
                Array.Reverse(buffer);
                length = int.Parse(BitConverter.ToString(buffer).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                tb = new byte[length];
                Array.Copy(DefaultConnectionSettings, (currentPos + 4), tb, 0, length);

                if ((Globals.ProxyInformation.ProxyFlag & 2) == 2)
                {
                    Globals.ProxyInformation.ProxyBypass = ByteArrayToString(tb);
                }
                else
                {
                    Globals.ProxyInformation.ProxyBypass = "not in use";
                }
                // string             length-29
                currentPos = currentPos + length + 4;
                Array.Copy(DefaultConnectionSettings, currentPos, buffer, 0, 4);
                Array.Reverse(buffer);
                length = int.Parse(BitConverter.ToString(buffer).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                tb = new byte[length];
                Array.Copy(DefaultConnectionSettings, (currentPos + 4), tb, 0, length);

                // Reported only when the AUTO_PROXY_URL bit is set.
                if ((Globals.ProxyInformation.ProxyFlag & 4) == 4)
                {
                    Globals.ProxyInformation.AutoConfigUrl = ByteArrayToString(tb);
                }
                else
                {
                    Globals.ProxyInformation.AutoConfigUrl = "not in use";
                }

                currentPos = currentPos + length + 4;
                Array.Copy(DefaultConnectionSettings, currentPos, buffer, 0, 4);
                // Read without reversal, like ProxyFlag. Unlike the proxy flags, an empty list is
                // allowed here.
                Globals.ProxyInformation.AutoProxyDiscoveryFlags = BitConverter.ToInt32(buffer, 0);
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 2) == 2)
                {
                    flagDesc = "ALWAYS_DETECT,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 32) == 32)
                {
                    flagDesc += "CACHE_INIT_RUN,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 4) == 4)
                {
                    flagDesc += "DETECTION_RUN,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 64) == 64)
                {
                    flagDesc += "DETECTION_SUSPECT,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 16) == 16)
                {
                    flagDesc += "DONT_CACHE_PROXY_RESULT,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 8) == 8)
                {
                    flagDesc += "MIGRATED,";
                }
                if ((Globals.ProxyInformation.AutoProxyDiscoveryFlags & 1) == 1)
                {
                    flagDesc += "USER_SET,";
                }
                // Drops the trailing comma; where no listed discovery bit is set, flagDesc stays
                // empty.
                flagDesc = flagDesc.TrimEnd(',');
                Globals.ProxyInformation.AutoProxyDiscoveryFlagsString = "0x" + Globals.ProxyInformation.AutoProxyDiscoveryFlags.ToString("X").PadLeft(2, '0') + " (" + flagDesc + ")";

                // Skips the discovery-flags DWORD to reach the last-known-good URL length.
                currentPos += 4;
                Array.Copy(DefaultConnectionSettings, currentPos, buffer, 0, 4);
                Array.Reverse(buffer);
                length = int.Parse(BitConverter.ToString(buffer).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);
                tb = new byte[length];
                Array.Copy(DefaultConnectionSettings, (currentPos + 4), tb, 0, length);
                // Always reported, whatever the flags say.
                Globals.ProxyInformation.LastKnownGoodAutoConfigUrl = ByteArrayToString(tb);

                // The 8 bytes that follow are a FILETIME with the low DWORD first.
                currentPos = currentPos + length + 4;
                tb = new byte[8];
                Array.Copy(DefaultConnectionSettings, currentPos, tb, 0, 8);
                
                System.Runtime.InteropServices.ComTypes.FILETIME fTime;
                fTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                fTime.dwHighDateTime = BitConverter.ToInt32(tb, 4);
                fTime.dwLowDateTime = BitConverter.ToInt32(tb, 0);

                // The low part is taken unsigned, so a low DWORD with its top bit set is not
                // sign-extended.
                long ts = (((long)fTime.dwHighDateTime) << 32) + (uint)fTime.dwLowDateTime;
                // FromFileTime converts to local time before formatting.
                DateTime dt = DateTime.FromFileTime(ts);
                Globals.ProxyInformation.LastKnownDetectTime = dt.ToShortDateString() + " " + dt.ToLongTimeString();

            }
            catch
            {
            }
            if (rk != null) rk.Close();
        }
 
        /// <summary>
        /// Decodes as ASCII, so any byte above 0x7F becomes '?'.
        /// </summary>
        private string ByteArrayToString(byte[] arr)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            return enc.GetString(arr);
        }

        /// <summary>
        /// Loads a script from the relative path "wpad.dat" into jsproxy, then asks it for the
        /// proxy of a fixed URL and returns whatever text lands in pointer. The Boolean results of
        /// both calls are not checked.
        /// </summary>
        public String GetProxy()
        {
          StringBuilder pointer = new StringBuilder(80);
          int urllength   = pointer.Length;
          string url      = "http://www.msn.de";
          string hostname = "www.msn.de";
          string jsProxy  = "wpad.dat";
          int    lpReserved = 0;

          InternetInitializeAutoProxyDll(lpReserved, jsProxy, null, null, null);
          InternetGetProxyInfo(url, url.Length, hostname, hostname.Length, out pointer, out urllength);
          return pointer.ToString();
        }
 
        // read single or all values from the given key(s)
        // http://www.codeproject.com/KB/vb/CRegistry.aspx
        public string ReadRegistry(string Key, string Name)
        {
            RegistryKey regKey = null;

            // A key with no backslash makes IndexOf return -1, and Substring throws.
            switch (Key.Substring(0, Key.IndexOf(@"\")))
            {
                case ("HKEY_CURRENT_USER"):
                case ("HKCU"):
                    regKey = Registry.CurrentUser;
                    break;
                case ("HKEY_LOCAL_MACHINE"):
                case ("HKLM"):
                    regKey = Registry.LocalMachine;
                    break;
                case ("HKEY_CLASSES_ROOT"):
                case ("HKCR"):
                    regKey = Registry.ClassesRoot;
                    break;
                default:
                    return null;
            }

            // For example "HKCR\Interface\{...}\TypeLib" opens "Interface\{...}\TypeLib" under
            // ClassesRoot.
            Key = Key.Substring((Key.IndexOf(@"\") + 1));
            RegistryKey tmp = regKey.OpenSubKey(Key);

            if ((tmp != null) && (Name == null))
            {
                tmp.Close();
                return "found";
            }

            if (tmp != null)
            {
                try
                {
                    // The value is returned through ToString, so a DWORD 1 becomes "1", which the
                    // callers compare against. Expandable strings keep their %variables%
                    // unexpanded. A missing value gives null, and ToString throws into the catch.
                    Name = (tmp.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames).ToString());
                }
                catch
                {
                    Name = null;
                }
            }

            // A key that does not exist has no value, whatever the Name.
            if (tmp != null) tmp.Close();
            return (tmp != null) ? Name : null;
        }
    }
}
