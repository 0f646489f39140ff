/*
 * Runs Program.generateLogFile end to end against made install folders and checks the zip's
 * entries, the failure result, and that the progress window closes. It also checks the
 * install-folder lookup from the registry and the version line written when the program runs as a
 * separate mono process. Each test builds its own folder with NewFolder, and MakeInstallFolder
 * points TEMP and windir into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BuildProps;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

// The tests share the process's environment (TEMP, windir), the registry and Program.mainForm.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixledor.GenerateLogs.Tests
{
    public class ProgramTests
    {
        public static string NewFolder()
        {
            // The GUID in "N" form gives 32 hex digits with no hyphens, so folders from separate
            // tests and runs never collide; nothing removes them afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "GenerateLogsTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // An install folder with every file that generate collects; TEMP and windir point at made folders.
        static string MakeInstallFolder(string root)
        {
            Directory.CreateDirectory(root + "/install/logs");
            Directory.CreateDirectory(root + "/temp");
            Directory.CreateDirectory(root + "/windows/inf");
            File.WriteAllText(root + "/install/logs/service.log", "service");
            foreach (string name in new[] { "IxledorNetServices.ini", "Ixledor.xml", "PluginSettings.xml", "install.log" })
                File.WriteAllText(root + "/install/" + name, name);
            File.WriteAllText(root + "/temp/IxledorUnInstall.txt", "uninstall");
            // TEMP must point here so the uninstall text is found; the first test also expects no
            // IxledorLogGen folder to remain under it after generating.
            Environment.SetEnvironmentVariable("TEMP", root + "/temp");
            Environment.SetEnvironmentVariable("windir", root + "/windows");
            return root + "/install";
        }

        [Fact]
        public void GenerateWritesEveryLogIntoTheZip()
        {
            string root = NewFolder();
            // MakeInstallFolder runs as an argument before the call, so TEMP and windir are
            // already set when generating starts.
            Assert.True(Program.generateLogFile(root + "/logs.zip", MakeInstallFolder(root)));

            using (ZipFile zip = ZipFile.Read(root + "/logs.zip"))
            {
                // The zip's layout: system state, service and install files, and uninstall files
                // each go in their own folder, and VERSION sits at the root.
                foreach (string name in new[] { "SystemState/WinProcessLog.txt", "SystemState/NetDriverLog.txt", "service/service.log",
                    "service/IxledorNetServices.ini", "service/Ixledor.xml", "service/PluginSettings.xml", "install/install.log",
                    "un-install/IxledorUnInstall.txt", "VERSION" })
                    Assert.True(zip.ContainsEntry(name), name);
                // The dump's name depends on the process, so it is matched only by folder and
                // extension.
                Assert.Contains(zip.EntryFileNames, name => name.StartsWith("SystemState/") && name.EndsWith(".dmp"));

                MemoryStream processLog = new MemoryStream();
                zip["SystemState/WinProcessLog.txt"].Extract(processLog);
                // The trailing space keeps PID 12 from matching a line for PID 123.
                Assert.Contains("PID:" + Process.GetCurrentProcess().Id + " ", System.Text.Encoding.UTF8.GetString(processLog.ToArray()));
            }
            Assert.False(Directory.Exists(root + "/temp/IxledorLogGen"));
        }

        [Fact]
        public void GenerateFailsWhenTheZipCannotBeWritten()
        {
            string root = NewFolder();
            // The missing folder is never created, so the zip cannot be written and generate must
            // return false.
            Assert.False(Program.generateLogFile(root + "/missing/logs.zip", MakeInstallFolder(root)));
        }

        [Fact]
        public void ReportWindowGetsTheZipAndTheProgressBoxCloses()
        {
            string root = NewFolder();
            string installFolder = MakeInstallFolder(root);
            using (ErrorReport report = new ErrorReport(installFolder))
            {
                report.Show();
                Assert.Same(report, Program.mainForm);
                // Counted after the report is shown; an equal count after generating shows the
                // progress window was closed and not left open.
                int openForms = Application.OpenForms.Count;

                Assert.True(Program.generateLogFile(root + "/report.zip", installFolder));

                Assert.Equal(openForms, Application.OpenForms.Count);
                using (ZipFile zip = ZipFile.Read(root + "/report.zip"))
                    Assert.True(zip.ContainsEntry("service/service.log"));
            }
            // Cleared so later tests do not find this disposed window in Program.mainForm.
            Program.mainForm = null;
        }

        [Fact]
        public void InstallFolderComesFromTheRegistryElseProgramFiles()
        {
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", "/opt/programs");
            // The empty name sets the key's default value, which getInstallDirectory reads before
            // anything else.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Ixledor"))
                key.SetValue("", "/opt/ixledor");
            Assert.Equal("/opt/ixledor", Program.getInstallDirectory());

            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Ixledor");
            // With the key gone, the fallback joins ProgramFiles(x86) and Ixledor with a backslash
            // even where the separator is a slash.
            Assert.Equal("/opt/programs\\Ixledor", Program.getInstallDirectory());
        }

        [Fact]
        public void StartWritesTheVersionToTheLog()
        {
            string dataHome = NewFolder();
            // The program's own assembly runs as a child under mono; the quotes keep a path
            // containing spaces as one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"");
            start.UseShellExecute = false;
            // The test expects the child's log under this folder, at Ixledor/GenerateLogs.log.
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process program = Process.Start(start))
                Assert.True(program.WaitForExit(60000));

            Assert.Contains("Ixledor version " + Props.FullVersionStr, File.ReadAllText(dataHome + "/Ixledor/GenerateLogs.log"));
        }
    }
}
