// Stand-in for the client of the Ixledor NOW service, which can't be had here. Like the service,
// GetDumpLog writes a dump into the folder it is handed: a text dump of the process it runs in.
using System;
using System.Diagnostics;
using System.IO;

namespace Ixledor.GenerateLogs.IxledorNOWServiceClient
{
    public class IxledorWCFClient
    {
        public void GetDumpLog(String folder)
        {
            Process process = Process.GetCurrentProcess();
            using (StreamWriter dump = File.CreateText(folder + "\\" + process.ProcessName + "_" + process.Id + ".dmp"))
            {
                dump.WriteLine("Process: " + process.ProcessName + "  PID:" + process.Id + "  Started: " + process.StartTime.ToString("o") + "  Threads:" + process.Threads.Count);
                foreach (ProcessModule module in process.Modules)
                    dump.WriteLine("Module: " + module.FileName);
            }
        }
    }
}
