// Stand-in for WMI (System.Management) off Windows: only the members that iedigest calls. It
// answers "select ... from Win32_Process [where Name='...']" from /proc, giving each process its
// Name, ProcessId and ParentProcessId (as UInt32, like WMI).
namespace System.Management
{
	using System.Collections;
	using System.IO;
	using System.Text.RegularExpressions;

	public class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex ProcessQuery = new Regex(
			@"^\s*select\s+.+?\s+from\s+Win32_Process(\s+where\s+Name\s*=\s*'(?<name>[^']*)')?\s*$",
			RegexOptions.IgnoreCase);
		private readonly string query;

		public ManagementObjectSearcher(string queryString)
		{
			query = queryString;
		}

		public ManagementObjectCollection Get()
		{
			Match match = ProcessQuery.Match(query);
			if (!match.Success)
			{
				throw new NotSupportedException("Invalid query: " + query);
			}
			string name = match.Groups["name"].Success ? match.Groups["name"].Value : null;
			ArrayList processes = new ArrayList();
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				uint pid;
				if (!uint.TryParse(Path.GetFileName(dir), out pid))
				{
					continue;
				}
				string stat;
				try
				{
					stat = File.ReadAllText(dir + "/stat");
				}
				catch (IOException)
				{
					continue; // the process ended while the list was read
				}
				// pid (comm) state ppid ...: comm may hold spaces and parentheses, so it ends at the last ')'
				int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
				string comm = stat.Substring(open + 1, close - open - 1);
				string[] rest = stat.Substring(close + 2).Split(' ');
				if (name == null || string.Equals(comm, name, StringComparison.OrdinalIgnoreCase))
				{
					processes.Add(new ManagementObject(comm, pid, uint.Parse(rest[1])));
				}
			}
			return new ManagementObjectCollection(processes);
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly ArrayList objects;

		internal ManagementObjectCollection(ArrayList objects)
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject
	{
		private readonly Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);

		internal ManagementObject(string name, uint processId, uint parentProcessId)
		{
			properties["Name"] = name;
			properties["ProcessId"] = processId;
			properties["ParentProcessId"] = parentProcessId;
		}

		public object this[string propertyName]
		{
			get
			{
				if (!properties.ContainsKey(propertyName))
				{
					throw new ArgumentException("Not found: " + propertyName);
				}
				return properties[propertyName];
			}
		}
	}

}
