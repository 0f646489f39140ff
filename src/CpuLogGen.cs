/*
 * Queries WMI's formatted per-process performance data and writes one line per returned process to
 * WinProcessLog.txt in the given directory, giving its name, PID, handle count, thread count and
 * CPU percentage. The output file is created, replacing any existing one, before the query runs.
 * Only WMI errors are caught and printed to the console; file errors propagate to the caller.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.IO;

namespace Ixledor.GenerateLogs
{
    /**
     * This class/file create the CPU log file that shows each processes with their corresponding PID, CPU(%), threads, and handles.
    */
    class CpuLogGen
    {
        public void WinProcessLog(string directory)
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "root\\CIMV2", "SELECT * FROM Win32_PerfFormattedData_PerfProc_Process");

                using (System.IO.StreamWriter file = System.IO.File.CreateText(directory + "\\WinProcessLog.txt"))
                {
                    ManagementObjectCollection queryCollection = searcher.Get();
                    // Each ManagementObject is one process instance; a null property value adds
                    // nothing to its line.
                    foreach (ManagementObject m in queryCollection)
                        file.WriteLine("ProcessName:" + m["Name"] + "  PID:" + m["IDProcess"] + "   Handles:" + m["HandleCount"] + " Threads:" + m["ThreadCount"] + " CPU%:" + m["PercentProcessorTime"]);
                }
            }
            catch (ManagementException e)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }
        }
    }
}
