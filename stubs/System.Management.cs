// Stand-in for the parts of Windows' WMI (System.Management) that CpuLogGen calls; Mono's own
// throws NotImplementedException. It answers the per-process performance class from the
// processes running now, and refuses any other class as WMI refuses an unknown one.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private const string ProcessClass = "Win32_PerfFormattedData_PerfProc_Process";
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string className = query.Substring(query.LastIndexOf(' ') + 1);
            if (!className.Equals(ProcessClass, StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class: " + className);

            List<ManagementObject> objects = new List<ManagementObject>();
            DateTime now = DateTime.Now;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // WMI's formatted value is the share of one processor; here it is taken over
                    // the process's life so far.
                    double lifetime = (now - process.StartTime).TotalMilliseconds;
                    ManagementObject m = new ManagementObject();
                    m["Name"] = process.ProcessName;
                    m["IDProcess"] = (uint)process.Id;
                    m["HandleCount"] = (uint)process.HandleCount;
                    m["ThreadCount"] = (uint)process.Threads.Count;
                    m["PercentProcessorTime"] = (ulong)(lifetime > 0 ? 100 * process.TotalProcessorTime.TotalMilliseconds / lifetime : 0);
                    objects.Add(m);
                }
                catch (InvalidOperationException)
                {
                    // The process ended meanwhile.
                }
                catch (ComponentModel.Win32Exception)
                {
                    // The process ended meanwhile.
                }
            }
            return new ManagementObjectCollection(objects);
        }
    }
}
