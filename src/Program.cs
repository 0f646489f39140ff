/*
 * Command-line helper that, given "generate", asks the user for a zip path on a separate STA
 * thread and packs diagnostic data into that archive, and given "report", runs an error report
 * window. Init runs first in every case; it writes version and environment lines to the log and
 * hooks the WinForms and AppDomain exception handlers. The message helpers share the static
 * mainForm: when it has a window handle they marshal the box onto its thread with Invoke,
 * otherwise they show an unowned box. generateLogFile holds a static lock while it fills a temp
 * working folder with driver, dump and CPU data, zips it with the service, UI, install and config
 * files plus a version entry, and then deletes the folder.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Security.Principal;

using Ionic.Zip;

using log4net;

using BuildProps;
using Ixledor.ServiceComms;

[assembly: log4net.Config.XmlConfigurator]

namespace Ixledor.GenerateLogs
{
    /// <summary>
    /// Static entry point and shared helpers; all state is static, so every thread, including the
    /// save dialog thread, sees the same logger, lock and mainForm.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Logger named after this class; its appenders come from the assembly-level
        /// XmlConfigurator attribute.
        /// </summary>
        static protected readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Parameterless delegate type that wraps the anonymous methods handed to Control.Invoke,
        /// which needs a concrete delegate type rather than a bare anonymous method.
        /// </summary>
        private delegate void dummyDelegate();

        /// <summary>
        /// The only object locked in this class; generateLogFile uses it to run one archive build
        /// at a time.
        /// </summary>
        static private object threadLock = new object();

        /// <summary>
        /// Owner for message boxes. Every helper checks IsHandleCreated as well as null, because
        /// Invoke throws on a control whose handle does not exist yet.
        /// </summary>
        public static Form mainForm = null;

        /// <summary>
        /// Registered in Init. With CatchException mode, exceptions on the WinForms UI thread come
        /// here instead of ending the process; the full exception text, stack included, is shown to
        /// the user after being logged as fatal.
        /// </summary>
        public static void ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Fatal("Thread exception occurred", e.Exception);
            if (mainForm != null && mainForm.IsHandleCreated)
                mainForm.Invoke(new dummyDelegate(delegate()
                {
                    MessageBox.Show(mainForm, e.Exception.ToString(), "Ixledor: A thread exception occurred", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            else
                MessageBox.Show(e.Exception.ToString(), "Ixledor: A thread exception occurred", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Fatal("Unhandled exception occurred", (Exception)e.ExceptionObject);
            // Only an assembly load failure gets the tailored text. In this branch the box appears
            // only when mainForm has a handle; without one, the fatal log entry is the only trace.
            if (e.ExceptionObject is FileNotFoundException && e.ExceptionObject.ToString().Contains("Could not load file or assembly")) // Happens when .Net is not installed
            {
                if (mainForm != null && mainForm.IsHandleCreated)
                    mainForm.Invoke(new dummyDelegate(delegate()
                    {
                        MessageBox.Show(mainForm, "Ixledor cannot run because Microsoft .Net is not enabled. Please enable Microsoft .Net, and restart your computer.\n\nSystem.IO.FileNotFoundException: " + ((FileNotFoundException)e.ExceptionObject).Message, "Ixledor: An unknown exception occurred (" + e.IsTerminating + ")", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
            }
            else
            {
                // Every other exception shows its full ToString text, and the caption carries
                // IsTerminating, for example "(True)" when the runtime is about to end the
                // process.
                if (mainForm != null && mainForm.IsHandleCreated)
                    mainForm.Invoke(new dummyDelegate(delegate()
                    {
                        MessageBox.Show(mainForm, e.ExceptionObject.ToString(), "Ixledor: An unknown exception occurred (" + e.IsTerminating + ")", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                else
                    MessageBox.Show(e.ExceptionObject.ToString(), "Ixledor: An unknown exception occurred (" + e.IsTerminating + ")", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds the per-user UI log folder as the local application data path plus "\Ixledor". On
        /// any exception it logs and returns "", so generateLogFile's later AddDirectory on that
        /// value fails inside its own try and the ui folder is left out of the archive.
        /// </summary>
        public static String getLogFileDir()
        {
            try
            {
                String currentUserDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return currentUserDataDir + "\\Ixledor";
            }
            catch (Exception ex)
            {
                log.Error("Exceptions", ex);
                return "";
            }
        }

        /// <summary>
        /// Main calls this before looking at its arguments, so the startup log lines and both
        /// handlers are in place for every command. SetUnhandledExceptionMode has to run before any
        /// window is created, or WinForms throws InvalidOperationException.
        /// </summary>
        public static void Init()
        {
            openLogFile();

            // Process exceptions
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new ThreadExceptionEventHandler(ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);
        }

        /// <summary>
        /// Writes three debug lines at startup: the four-part build number from Props, the user and
        /// domain, and the CLR version. A failure shows a warning box, then tries to log it anyway.
        /// </summary>
        private static void openLogFile()
        {
            try
            {
                log.Debug("Ixledor version " + Props.thisMajorRev.ToString() + "." + Props.thisMinorRev.ToString() + "." + Props.thisBugFixRev.ToString() + "." + Props.thisSVNRev.ToString());
                // Each null is written as the literal text "null", so the line is always built.
                log.Debug("Running on user " + (Environment.UserName != null ? Environment.UserName : "null") + " under domain " + (Environment.UserDomainName != null ? Environment.UserDomainName : "null"));
                log.Debug(".Net Version " + Environment.Version);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating log file. ", "Ixledor: Could not create log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                log.Error("openLogFile", ex);
                return;
            }
        }

        /// <summary>
        /// Logs the text at warning level, then shows an information box with "Ixledor: " before
        /// the caption. On the Invoke path the calling thread waits until the user closes the box.
        /// </summary>
        public static void ShowMessage(ILog logger, String text, String caption)
        {
            logger.Warn("Showing user message: " + text + ", " + caption);

            if (mainForm != null && mainForm.IsHandleCreated)
                mainForm.Invoke(new dummyDelegate(delegate()
                {
                    //                      parent             text                   caption
                    MessageBox.Show(mainForm, text, "Ixledor: " + caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            else
                MessageBox.Show(text, "Ixledor: " + caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The error code is formatted as uppercase hex with no prefix, so 0xCF10C002 shows as
        /// "CF10C002". There is no space after the parenthesis, so caption "Log file not generated"
        /// becomes "Ixledor: (CF10C002)Log file not generated".
        /// </summary>
        public static void ShowError(Errors res, String caption, ILog logger)
        {
            logger.Error("Showing user error: " + res.errorText + " (" + String.Format("{0:X}", res.errorCode) + "), " + caption);
            if (mainForm != null && mainForm.IsHandleCreated)
                mainForm.Invoke(new dummyDelegate(delegate()
                {
                    //                      parent                     text                      caption
                    MessageBox.Show(mainForm, res.errorText, "Ixledor: (" + String.Format("{0:X}", res.errorCode) + ")" + caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            else
                MessageBox.Show(res.errorText, "Ixledor: (" + String.Format("{0:X}", res.errorCode) + ")" + caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Same display as ShowError, but the exception goes to the logger only. The stack trace
        /// lands in the log file, while the user sees just errorText.
        /// </summary>
        public static void ShowErrorForException(Errors res, String caption, ILog logger, Exception ex)
        {
            logger.Error("Showing user error: " + res.errorText + " (" + String.Format("{0:X}", res.errorCode) + "), " + caption, ex);
            if (mainForm != null && mainForm.IsHandleCreated)
                mainForm.Invoke(new dummyDelegate(delegate()
                {
                    //                      parent                     text                      caption
                    MessageBox.Show(mainForm, res.errorText, "Ixledor: (" + String.Format("{0:X}", res.errorCode) + ")" + caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            else
                MessageBox.Show(res.errorText, "Ixledor: (" + String.Format("{0:X}", res.errorCode) + ")" + caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Reads the default value of HKLM\SOFTWARE\Ixledor. If it is missing or empty, the code
        /// falls back to Program Files\Ixledor.
        /// </summary>
        public static String getInstallDirectory()
        {
            String installDirectory = null;
            RegistryKey ixledorKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ixledor", false);
            if (ixledorKey != null)
            {
                // GetValue("") reads the key's default value and yields null when none is set,
                // which the next check treats like an empty string.
                installDirectory = (String)ixledorKey.GetValue("");
                ixledorKey.Close();
            }
            if (installDirectory == null || installDirectory.Length <= 0)
            {
                // A pointer size of 8 means a 64-bit process, and a set PROCESSOR_ARCHITEW6432
                // means a 32-bit process on 64-bit Windows. Both point to a 64-bit OS, where the
                // x86 Program Files folder is chosen.
                if (8 == IntPtr.Size || !(String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    installDirectory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                else
                {
                    installDirectory = Environment.GetEnvironmentVariable("ProgramFiles");
                }

                // If neither environment variable is set, this yields just "\Ixledor", a path
                // relative to the current drive root.
                installDirectory += "\\Ixledor";
            }

            return installDirectory;
        }

        /// <summary>
        /// Returns as soon as the dialog thread starts. That thread is a foreground thread by
        /// default, so the process stays alive after Main returns until the user finishes with the
        /// dialog.
        /// </summary>
        public static void CreateLog()
        {
            try
            {
                Thread saveDialogThread = new Thread(() => // Need separate thread to use save dialog that I would not do in constructor anyway
                {
                    try
                    {
                        SaveFileDialog logSaveFileDialog = new SaveFileDialog();
                        logSaveFileDialog.DefaultExt = "zip";
                        logSaveFileDialog.Filter = "Zip file (*.zip)|*.zip";
                        // Suggests a name built from the Windows user name, e.g.
                        // "IxledorLogs_jdoe.zip".
                        logSaveFileDialog.FileName = "IxledorLogs_" + Environment.UserName + ".zip";

                        // Cancel and any other result fall to the default case, which does nothing
                        // and shows no message.
                        switch (logSaveFileDialog.ShowDialog())
                        {
                            case DialogResult.OK:
                            case DialogResult.Yes:
                                // A false result is turned into an exception, so the catch below
                                // shows the same coded error box for every failure on this thread.
                                if (!generateLogFile(logSaveFileDialog.FileName, getInstallDirectory()))
                                {
                                    throw new Exception("An error occurred while saving log file.");
                                }
                                ShowMessage(log, "Zip file for support created successfully at:\n" + logSaveFileDialog.FileName, "Log File Created");
                                // Opens Explorer with the new zip selected. The quotes keep paths
                                // that contain spaces as one argument.
                                Process.Start(@"explorer.exe", "/select, \"" + logSaveFileDialog.FileName + "\"");
                                break;
                            default:
                        break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures on the dialog thread. The outer catch only sees errors
                        // from creating or starting the thread.
                        ShowErrorForException(new Errors { errorText = "Could not generate log file.", errorCode = 0xCF10C002 }, "Log file not generated", log, ex);
                    }
                });
                // This call must come before Start. Common dialogs such as SaveFileDialog need an
                // STA thread and throw ThreadStateException on an MTA one.
                saveDialogThread.SetApartmentState(System.Threading.ApartmentState.STA); //Set the thread to STA
                saveDialogThread.Start();

            }
            catch (Exception ex)
            {
                ShowErrorForException(new Errors { errorText = "Could not generate log file.", errorCode = 0xCF10C002 }, "Log file not generated", log, ex);
            }
        }

        /// <summary>
        /// Keeps the main thread STA, which the ErrorReport form run by SendErrorReport needs.
        /// </summary>
        [STAThread]
        public static void Main(String[] args)
        {
            Init();

            // With no arguments, only the startup logging and handler setup happen.
            if (args.Length == 0)
            {
                return;
            }
            // Only args[0] is checked, with an exact, case-sensitive match; any other value does
            // nothing beyond Init.
            if (args[0] == "generate")
            {
                CreateLog();
            }
            if (args[0] == "report")
            {
                SendErrorReport();
            }
        }

        // This is all in lock (which behind the scenes creates a monitor) so it's only done one at a time.
        public static bool generateLogFile(string logFileName, string _installDirectory)
        {
            // Serializes whole archive builds. Every call shares the same IxledorLogGen temp
            // folder and deletes it at the end, so two overlapping runs would mix or delete each
            // other's files.
            lock (threadLock)
            {
                // Created before the try so the finally block can hide and dispose it on every
                // path.
                ProgressBox progress_box = new ProgressBox("Generating log file...");
                IxledorNOWServiceClient.IxledorWCFClient service = new IxledorNOWServiceClient.IxledorWCFClient();

                try
                {
                    String serviceLogFile_dir = _installDirectory + "\\logs";
                    String uiLogFile_dir = getLogFileDir();
                    // If TEMP is unset, the null concatenates as empty, and both paths below
                    // become rooted at the current drive.
                    String tempDir = Environment.GetEnvironmentVariable("TEMP");

                    String installFile_full = _installDirectory + "\\install.log";
                    // The uninstall text is looked for in TEMP, not in the install folder.
                    String uninstallFile_full = tempDir + "\\IxledorUnInstall.txt";

                    String workingPath = tempDir + "\\IxledorLogGen";

                    Directory.CreateDirectory(workingPath); // CreateDirectory is okay with directory already existing.

                    // Show creates the window handle, which every following Invoke on progress_box
                    // needs.
                    progress_box.Show();
                    progress_box.Invoke(new dummyDelegate(delegate()
                    {
                        progress_box.SetMessage("Generating Driver Log");
                    }));

                    /****************************************/
                    //
                    //  Code to generate driver log files
                    //
                    NetDriverLogGen drvLogGen = new NetDriverLogGen();
                    // Output goes into workingPath, so it ends up under SystemState in the
                    // archive.
                    drvLogGen.FindNetDriver(workingPath);
                    /****************************************/

                    progress_box.Invoke(new dummyDelegate(delegate()
                    {
                        progress_box.SetProgress(15);
                    }));
                    progress_box.SetProgress(30);

                    try
                    {
                        progress_box.Invoke(new dummyDelegate(delegate()
                        {
                            progress_box.SetMessage("Generating minidump files");
                        }));

                        // A failure from the service call is only logged, so the archive is still
                        // built, without minidumps.
                        service.GetDumpLog(workingPath);

                        progress_box.Invoke(new dummyDelegate(delegate()
                        {
                            progress_box.SetProgress(30);
                        }));
                    }
                    catch (Exception ex)
                    {
                        log.Error("Getting minidump files fail", ex);
                    }

                    /****************************************/
                    //
                    //  Code to generate cpu usage files
                    //
                    progress_box.Invoke(new dummyDelegate(delegate()
                    {
                        progress_box.SetMessage("Generating CPU Log");
                    }));

                    CpuLogGen cpuLogGen = new CpuLogGen();
                    // This step has no try of its own. An exception here skips the zip entirely,
                    // and the method returns false through the outer catch.
                    cpuLogGen.WinProcessLog(workingPath);

                    progress_box.Invoke(new dummyDelegate(delegate()
                    {
                        progress_box.SetProgress(45);
                    }));

                    /****************************************/

                    using (ZipFile zip = new ZipFile())
                    {
                        try
                        {
                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetMessage("Copying System State Log");
                            }));

                            // Must follow the generators, because everything in workingPath at
                            // this point is placed under the SystemState folder in the archive.
                            // Each add has its own try, so one missing source only drops that
                            // part.
                            zip.AddDirectory(workingPath, "SystemState");

                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetProgress(55);
                            }));
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetMessage("Copying Service Log");
                            }));

                            // Adds the install folder's logs directory as the service folder in
                            // the archive.
                            zip.AddDirectory(serviceLogFile_dir, "service");

                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetProgress(65);
                            }));
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetMessage("Copying UI Log");
                            }));

                            // Adds the per-user folder from getLogFileDir; a "" from that method
                            // makes this call fail and be logged.
                            zip.AddDirectory(uiLogFile_dir, "ui");

                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetProgress(65);
                            }));
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            // When the file is absent, it is skipped without any log entry. The
                            // progress step 70 is then never shown.
                            if (File.Exists(_installDirectory + "\\IxledorNetServices.ini"))
                            {
                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetMessage("Copying IxledorNetServices Log");
                                }));

                                // The second argument is the folder inside the archive, so this
                                // file ends up as service/IxledorNetServices.ini next to the
                                // service logs.
                                zip.AddFile(_installDirectory + "\\IxledorNetServices.ini", "service");

                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetProgress(70);
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            if (File.Exists(_installDirectory + "\\Ixledor.xml"))
                            {
                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetMessage("Copying Ixledor.xml");
                                }));

                                zip.AddFile(_installDirectory + "\\Ixledor.xml", "service");

                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetProgress(75);
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            if (File.Exists(_installDirectory + "\\PluginSettings.xml"))
                            {
                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetMessage("Copying PluginSettings.xml");
                                }));

                                zip.AddFile(_installDirectory + "\\PluginSettings.xml", "service");

                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetProgress(80);
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            if (File.Exists(installFile_full))
                            {
                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetMessage("Copying Install Log");
                                }));

                                // The install log goes under an install folder in the archive.
                                zip.AddFile(installFile_full, "install");

                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetProgress(85);
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            if (File.Exists(uninstallFile_full))
                            {
                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetMessage("Copying Uninstall Log");
                                }));

                                // The uninstall text from TEMP goes under an un-install folder.
                                zip.AddFile(uninstallFile_full, "un-install");

                                progress_box.Invoke(new dummyDelegate(delegate()
                                {
                                    progress_box.SetProgress(90);
                                }));
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        try
                        {
                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetMessage("Generating Version Information");
                            }));

                            // Adds an in-memory entry named VERSION whose content is
                            // Props.FullVersionStr; no file on disk is involved.
                            zip.AddEntry("VERSION", Props.FullVersionStr);

                            progress_box.Invoke(new dummyDelegate(delegate()
                            {
                                progress_box.SetProgress(95);
                            }));
                        }
                        catch (Exception e)
                        {
                            log.Error("generateLogFile", e);
                        }

                        // DotNetZip reads the added files when Save runs, which is why workingPath
                        // is deleted only after the using block. A Save failure has no local
                        // catch, so it reaches the outer catch and the method returns false.
                        zip.Save(logFileName);
                        progress_box.Invoke(new dummyDelegate(delegate()
                        {
                            progress_box.SetProgress(100);
                        }));
                    }
                    try
                    {
                        log.Debug("removing " + workingPath);
                        // Recursive delete of the working folder. Failure is only logged, and the
                        // method still reports success.
                        Directory.Delete(workingPath, true);
                    }
                    catch (Exception e)
                    {
                        log.Error("error removing extra log directory", e);
                    }

                    // The finally block runs before this value reaches the caller, so the progress
                    // box is already gone.
                    return true;
                }
                catch (Exception e)
                {
                    // Any step without its own try ends here: the error is logged and written to
                    // the console, and execution falls through to return false.
                    log.Error("generateLogFile", e);
                    System.Console.WriteLine(e.ToString());
                }
                finally
                {
                    // The box is hidden and disposed once Show has created its handle, which Invoke
                    // needs.
                    if (progress_box != null && progress_box.IsHandleCreated)
                    {
                        // The hide and dispose run on the box's own thread through Invoke, guarded
                        // by IsHandleCreated as the other callers of Invoke are.
                        progress_box.Invoke(new dummyDelegate(delegate()
                        {
                            progress_box.Visible = false;
                            progress_box.Dispose();
                        }));
                    }
                }
                // Reached only through the outer catch; CreateLog turns this false into the coded
                // error box.
                return false;
            }
        }

        /// <summary>
        /// Runs a message loop on the STA main thread until the ErrorReport form closes, passing it
        /// the install folder from getInstallDirectory. Both Application settings must be applied
        /// before the first window is created.
        /// </summary>
        public static void SendErrorReport()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ErrorReport(getInstallDirectory()));
        }
    }
}
