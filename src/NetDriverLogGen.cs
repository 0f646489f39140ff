/*
 * Scans the OEM*.inf files in the Windows inf directory through SetupAPI, and for each file whose
 * [Version] Class value is exactly "Net" it reads the Provider value. It then reads the same file
 * as plain text and writes a log line for every line containing LowerRange to NetDriverLog.txt in
 * the given directory. SetupAPI handles the parsed [Version] lookups, while LowerRange is found by
 * a raw line scan. One writer is shared across all files and closed after the loop, and progress
 * is echoed to the console.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Ixledor.GenerateLogs
{
    /**
     * This class/file create a log, listing the network drivers, that Windows uses.
    */
    class NetDriverLogGen
    {
        // Struct to hold info about the driver
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct INFCONTEXT
        {      
            /// <summary>
            /// Sequential layout matches the native context that SetupAPI fills in; the fields are
            /// only carried between calls by ref.
            /// </summary>
            IntPtr Inf;
            IntPtr CurrentInf;
            uint Section;
            uint Line;
        }

        /// <summary>
        /// Style flags for SetupOpenInfFile; FindNetDriver opens files with the Windows 4 style.
        /// </summary>
        const int INF_STYLE_OLDNT = 0x00000001;
        const int INF_STYLE_WIN4 = 0x00000002;
        /// <summary>
        /// Held as long so it can be compared with IntPtr.ToInt64, which gives -1 for an invalid
        /// handle on both 32- and 64-bit processes.
        /// </summary>
        const long INVALID_HANDLE_VALUE = -1;

        // Windows imports to parse the driver info files
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupFindFirstLine(IntPtr InfHandle,
            [MarshalAs(UnmanagedType.LPTStr)] string Section, [MarshalAs(UnmanagedType.LPTStr)] string Key,
            ref INFCONTEXT Context);
        /// <summary>
        /// Returns an INF handle, or INVALID_HANDLE_VALUE on failure; ErrorLine receives the line
        /// of a syntax error.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SetupOpenInfFile(
            [MarshalAs(UnmanagedType.LPTStr)] string FileName,
            [MarshalAs(UnmanagedType.LPTStr)] string InfClass,
            int InfStyle,
            out UInt32 ErrorLine
            );
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupGetStringField(ref INFCONTEXT Context, int FieldIndex,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ReturnBuffer, int ReturnBufferSize, out int RequiredSize);

        /// <summary>
        /// Every handle returned by SetupOpenInfFile is released here.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SetupCloseInfFile(IntPtr InfHandle);
        /// <summary>
        /// Returns the number of characters copied, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetWindowsDirectory(System.Text.StringBuilder lpBuffer, uint uSize);

        // Need the inf directory, that contain these files
        public void FindNetDriver(string directory)
        {
            System.Text.StringBuilder rBuffer = new System.Text.StringBuilder(256);

            // Failure is only reported; execution continues with whatever the buffer holds.
            if (GetWindowsDirectory(rBuffer, 256) == 0)
            {
                Console.WriteLine("Cannot find windows directory");
            }

            //filePath is the location of inf directory
            string filePath = rBuffer.ToString() + @"\inf";

            string[] fileNames = Directory.GetFiles(filePath, "OEM*.inf");
            UInt32 ErrLine = 0;
            // Created before the scan, so the log exists even if no Net driver is found.
            TextWriter tw = new StreamWriter(directory + "\\NetDriverLog.txt");

            // Go thorugh each driver
            foreach (string fileName in fileNames)
            {
                string provider = "";

                System.IntPtr hinf;

                // A null class means files of any class are opened; the class is checked below.
                hinf = SetupOpenInfFile(fileName, null, INF_STYLE_WIN4, out ErrLine);

                if (hinf.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    INFCONTEXT infContext = new INFCONTEXT();

                    const int NETGUID_REQUIRED_SIZE = 39;

                    // Positions infContext on the Class line of [Version]; the same context is
                    // reused for the Provider lookup.
                    if (SetupFindFirstLine(hinf, "Version",
                        "Class", ref infContext))
                    {
                        Console.WriteLine("Class:");

                        // The buffer holds 39 * 8 = 312 characters, so SetupGetStringField has
                        // room to write the Class value into it.
                        StringBuilder classBuff = new StringBuilder(NETGUID_REQUIRED_SIZE * 8);

                        int nSize = classBuff.Capacity;

                        // Field 1 is the first value after the key; the return value is not
                        // checked.
                        SetupGetStringField(ref infContext, 1, classBuff,
                            classBuff.Capacity, out nSize);

                        // RequiredSize counts the terminating null, so one character is dropped;
                        // e.g. Class=Net gives nSize 4 and s "Net". The == comparison is ordinal
                        // and case-sensitive.
                        String s = classBuff.ToString(0, nSize - 1);

                        // If the driver is of class type of Network, continue
                        if (s == "Net")
                        {
                            Console.WriteLine(fileName);

                            // Grab the Provider name (i.e., Intel, Microsoft, etc)
                            if (SetupFindFirstLine(hinf, "Version",
                                "Provider", ref infContext))
                            {
                                // The buffer holds 312 characters, so
                                // SetupGetStringField has room to write the Provider into it.
                                StringBuilder providerBuff = new StringBuilder(NETGUID_REQUIRED_SIZE * 8);

                                int providerSize = providerBuff.Capacity;

                                SetupGetStringField(ref infContext, 1, providerBuff,
                                   providerBuff.Capacity, out providerSize);

                                // If Provider is missing, this file is logged with an empty
                                // provider.
                                provider = providerBuff.ToString(0, providerSize - 1);
                            }

                            // Need to go through the inf files to find the LowerRange keyword, which specifies the type of driver we need
                            using (StreamReader sr = new StreamReader(fileName))
                            {
                                try
                                {
                                    String line;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // Any line containing LowerRange counts, whatever its
                                        // section.
                                        int lowerRangeIndex = line.IndexOf("LowerRange");

                                        if (lowerRangeIndex >= 0)
                                        {
                                            // For a line ending in "ethernet", firstQuote points
                                            // just past the opening quote and lastQuote at the
                                            // closing one, giving "ethernet". With no quotes the
                                            // values are 0 and -1, so Substring throws and the
                                            // catch below ends reading of this file.
                                            int firstQuote = line.IndexOf('\"') + 1;
                                            int lastQuote = line.LastIndexOf('\"');

                                            string value = line.Substring(firstQuote, lastQuote - firstQuote);

                                            Console.WriteLine(value);
                                            // Each matching line writes its own entry, so one file
                                            // can log several.
                                            tw.WriteLine("Provider: " + provider + ",                     LowerDevice Type: " + value);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("The file could not be read:");
                                    Console.WriteLine(e.Message);
                                }
                            }
                        }
                    }
                    // Reached only for a successfully opened handle, after any text scan of the
                    // file.
                    SetupCloseInfFile(hinf);
                }
                else
                {
                    // Reached when SetupOpenInfFile fails; the file is skipped.
                    Console.WriteLine("Can't find [Manufacturer] section.");
                }
            }
            // Closing flushes every buffered entry to disk.
            tw.Close();
        }
    }
}
