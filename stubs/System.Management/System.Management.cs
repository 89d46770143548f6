// Stand-in for WMI (System.Management), which Mono does not implement: it answers the launcher's two
// Win32_Process queries ("SELECT Property FROM Win32_Process WHERE Key = value") from the running system's /proc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string m_query;

		/// <summary>
		/// The scope is ignored here, unlike the real searcher, which runs the query in the WMI
		/// namespace that scope names.
		/// </summary>
		public ManagementObjectSearcher(string scope, string query)
		{
			m_query = query;
		}

		public ManagementObjectSearcher(string query)
		{
			m_query = query;
		}

		public ManagementObjectCollection Get()
		{
			// Only one equality test on Win32_Process is answered, and any other query throws
			// NotSupportedException, whereas real WMI accepts general WQL.
			Match match = Regex.Match(m_query, @"^SELECT (\w+) FROM Win32_Process WHERE (\w+) = '?((?:\\.|[^'])*)'?$", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				throw new NotSupportedException(m_query);
			}
			string value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
			List<ManagementBaseObject> found = new List<ManagementBaseObject>();
			foreach (Process process in Process.GetProcesses())
			{
				ManagementObject managementObject = new ManagementObject(process);
				try
				{
					if (string.Equals(managementObject[match.Groups[2].Value].ToString(), value, StringComparison.OrdinalIgnoreCase))
					{
						found.Add(managementObject);
					}
				}
				catch (Exception)
				{
					// the process ended while it was read
				}
			}
			return new ManagementObjectCollection(found);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementBaseObject> m_objects;

		internal ManagementObjectCollection(List<ManagementBaseObject> objects)
		{
			m_objects = objects;
		}

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(m_objects.GetEnumerator());
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public class ManagementObjectEnumerator : IEnumerator
		{
			private List<ManagementBaseObject>.Enumerator m_enumerator;

			internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator enumerator)
			{
				m_enumerator = enumerator;
			}

			public ManagementBaseObject Current => m_enumerator.Current;

			object IEnumerator.Current => Current;

			public bool MoveNext()
			{
				return m_enumerator.MoveNext();
			}

			public void Reset()
			{
				throw new NotSupportedException();
			}
		}
	}

	public class ManagementBaseObject
	{
		private readonly Process m_process;

		internal ManagementBaseObject(Process process)
		{
			m_process = process;
		}

		public object this[string propertyName]
		{
			get
			{
				switch (propertyName)
				{
					case "ProcessId":
						return (uint)m_process.Id;
					case "ParentProcessId":
						string stat = File.ReadAllText("/proc/" + m_process.Id + "/stat");
						return uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
					case "Name":
						return m_process.ProcessName + ".exe";
					case "CommandLine":
						return File.ReadAllText("/proc/" + m_process.Id + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
					default:
						throw new NotSupportedException(propertyName);
				}
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Process process) : base(process)
		{
		}
	}
}
