/*
 * Gathers diagnostic data for a product installation and offers to send it to support. Main reads
 * install paths from the registry, picks a log location from them, and appends registry values,
 * system details and a listing of the program folder to that log. It then zips the log together
 * with licence, config and error files and either mails the zip or shows it in Explorer. Every
 * step depends on the static path values filled by ReadRegistryKeys and on sLogFile set by
 * getLogFile, so the call order in Main must be kept.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Principal;
using Win32Mapi;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EASLInfoSampler
{
    class Program
    {
        /// <summary>
        /// Full path of the text log; stays empty until getLogFile runs, and every writer opens it
        /// by this path in append mode.
        /// </summary>
        public static string sLogFile="";
        public static string SPROD = "EASE SpeakerLab";

        /// <summary>
        /// Runs the main thread as a single-threaded apartment, which the message boxes and shell
        /// calls below run on.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("Get registry keys");
            ReadRegistryKeys();
            // The log location comes from the UserData path read above, so it must follow
            // ReadRegistryKeys; deleting next means every run starts with a fresh log.
            getLogFile();
            deleteExistingLog();
            WriteValuesToLog();

            Console.WriteLine("Get system information");
            getSystemInfo();

            Console.WriteLine("Scan program path");
            ScanProgramPath();

            Console.WriteLine("collect log files and compress");
            string sZipFile="";
            collectFiles(out sZipFile);
            Console.WriteLine("easlInfo.zip written to: " + sZipFile);

            sendEMail(SPROD + " Infos", "", sZipFile);
        }

        /// <summary>
        /// Asks first; No just shows the zip in Explorer. On Yes it tries the Mapi object, and both
        /// a false result from Send and any exception lead to the same fallback offer: select the
        /// zip in Explorer and open a mailto link so the user attaches it by hand.
        /// </summary>
        private static void sendEMail(string sSubj, string sBody, string sAtt)
        {
            if (System.Windows.Forms.MessageBox.Show("Would you like to send the log files by e-mail to BELREREX?", "Send E-Mail",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                OpenFileInWindowsExplorer(sAtt);
                return;
            }
            
            try
            {
                Mapi mapi = new Mapi();
                string sDestinationAddress = "support@belrerex.example";
               
                mapi.Logon(IntPtr.Zero);

                //addressees
                mapi.AddRecip(sDestinationAddress, null, false);
                //attachments
                mapi.Attach(sAtt);
                //send!
                int attachPosition = -1;
                // attachPosition is passed through unchanged as -1.
                bool Succeed = mapi.Send(sSubj, sBody, attachPosition);
                // Logoff runs before the result is checked, so mapi.Error() below is read after
                // logging off.
                mapi.Logoff();

                if (!Succeed)
                {
                    MessageBox.Show("E-mail could not be created! " + mapi.Error(),			// text
                        "Send E-Mail",							// caption
                        MessageBoxButtons.OK,                   // buttons
                        MessageBoxIcon.Error);
                    if (MessageBox.Show("Try simplified mailing method?", "Send E-Mail",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        OpenFileInWindowsExplorer(sAtt);
                        StartDefaultClient(SPROD + " Infos", sAtt);
                    }
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("E-mail could not be created!" + ex.Message,			// text
                       "Send E-Mail",							// caption
                       MessageBoxButtons.OK,                   // buttons
                       MessageBoxIcon.Error);
                if (MessageBox.Show("Try simplified mailing method?", "Send E-Mail",
                     MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    OpenFileInWindowsExplorer(sAtt);
                    StartDefaultClient(SPROD + " Infos", sAtt);
                }
            }
        }

        private static void StartDefaultClient(string sSubj, string sAtt)
        {
            // Subject and path go into the URI as raw text; the body tells the user to attach the
            // file themselves, because the link carries no attachment.
            string sMailTo = "mailto:support@belrerex.example?subject=" + sSubj + "&body=Please attach    " + sAtt + " before sending !";
            Process process = new Process();
            process.StartInfo.FileName = sMailTo;
            // Shell execute hands the mailto URI to whatever handler is registered for it; output
            // redirection must stay off when shell execute is on.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.Start();
        }

        private static void OpenFileInWindowsExplorer(string fileName)
        {
            // The /select switch opens the containing folder with the given file highlighted.
            System.Diagnostics.Process.Start("explorer.exe", "/e,/select," + fileName);
        }
        /// <summary>
        /// Slots that stay null (slot 4 when there is no error log) or name missing files are
        /// skipped by createZip, because File.Exists is false for them.
        /// </summary>
        private static void collectFiles(out string sZipFile)
        {
            string[] aFiles = new string[7];
            aFiles[0] = sLogFile;
            aFiles[1] = EASLRegkeys.LicPathValue + "\\sdaeasl1.ckn";
            aFiles[2] = EASLRegkeys.LicPathValue + "\\sdaeasl1.llg";
            aFiles[3] = EASLRegkeys.LicPathValue + "\\sdaeasl1.euf";
            string sErrorFileSource = EASLRegkeys.UserDataPathValue + "\\SysTune_errors.log";
            string sErrorFileDest = EASLRegkeys.UserDataPathValue + "\\SysTune_errors.tmp";
            if (File.Exists(sErrorFileSource))
            {
                // The zip reads this .tmp copy, not the error log itself; overwrite is true, so a
                // copy left by an earlier run does not stop it.
                File.Copy(sErrorFileSource, sErrorFileDest, true);
                aFiles[4] = sErrorFileDest;
            }
            aFiles[5] = EASLRegkeys.AppDataPathValue + "\\SysTune.config";
            aFiles[6] = EASLRegkeys.AppDataPathValue + "\\SysTune.local.config";
            createZip(aFiles, out sZipFile);

        }

        private static void deleteExistingLog()
        {
            if (File.Exists(sLogFile))
            {
                File.Delete(sLogFile);
            }
        }

        private static void getSystemInfo()
        {
            // Each writeLog call opens, appends and closes the file, so nothing stays open between
            // lines.
            writeLog("SYSTEM");
            writeLog("OSVersion: " + System.Environment.OSVersion.ToString());
            writeLog("Processor Count: " + System.Environment.ProcessorCount.ToString());
            writeLog("System Directory: " + System.Environment.SystemDirectory);
            writeLog("Culture: " + System.Globalization.CultureInfo.CurrentCulture.ToString());
            writeLog("Is Admin: " + IsAnAdministrator().ToString());
            getProcessorInfo();
            writeLog("");
        }

        private static void getProcessorInfo()
        {
            string query = "Win32_Processor";
            // WMI query; each Win32_Processor instance gives one numbered line, starting at 1.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from " + query);
            ManagementObjectCollection objCol = searcher.Get();
            int i = 1;
            foreach (ManagementObject Mo in objCol)
            {
                writeLog("Processor " + i.ToString() + ": " + Mo["Name"].ToString());
                i++;
            }
       
        }

        private static bool IsAnAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The current-user key is read first and the local-machine key second, so a value found in
        /// both ends up with the machine setting. Values absent from both keys stay empty strings.
        /// </summary>
        static void ReadRegistryKeys()
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\BELREREX\" + SPROD);
            if (regKey != null)
            {
                ReadValues(regKey);
            }
            regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BELREREX\" + SPROD);
            if (regKey != null)
            {
                ReadValues(regKey);
            }
        }
        /// <summary>
        /// Matches value names to the EASLRegkeys constants without regard to case and stores each
        /// hit, converted with ToString, in the matching static field.
        /// </summary>
        static void ReadValues(RegistryKey regkey)
        {
            string[] sa = regkey.GetValueNames();
            if (sa.Length > 0)
            {
                for (int i = 0; i < sa.Length; i++)
                {
                    if (sa[i].ToLower() == EASLRegkeys.ProgPath.ToLower())
                    {
                        EASLRegkeys.ProgPathValue = regkey.GetValue(EASLRegkeys.ProgPath).ToString();
                    }
                    if (sa[i].ToLower() == EASLRegkeys.AppDataPath.ToLower())
                    {
                        EASLRegkeys.AppDataPathValue = regkey.GetValue(EASLRegkeys.AppDataPath).ToString();
                    }
                    if (sa[i].ToLower() == EASLRegkeys.UserDataPath.ToLower())
                    {
                        EASLRegkeys.UserDataPathValue = regkey.GetValue(EASLRegkeys.UserDataPath).ToString();
                    }
                    if (sa[i].ToLower() == EASLRegkeys.LicFilesPath.ToLower())
                    {
                        EASLRegkeys.LicPathValue = regkey.GetValue(EASLRegkeys.LicFilesPath).ToString();
                    }
                    if (sa[i].ToLower() == EASLRegkeys.LicDLLPath.ToLower())
                    {
                        EASLRegkeys.LicDLLPathValue = regkey.GetValue(EASLRegkeys.LicDLLPath).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Writes each registry value name next to the value read, with empty text when nothing was
        /// found.
        /// </summary>
        private static void WriteValuesToLog()
        {
            writeLog("Registry keys");
            writeLog(EASLRegkeys.ProgPath + " : " + EASLRegkeys.ProgPathValue);
            writeLog(EASLRegkeys.AppDataPath + " : " + EASLRegkeys.AppDataPathValue);
            writeLog(EASLRegkeys.UserDataPath + " : " + EASLRegkeys.UserDataPathValue);
            writeLog(EASLRegkeys.LicFilesPath + " : " + EASLRegkeys.LicPathValue);
            writeLog(EASLRegkeys.LicDLLPath + " : " + EASLRegkeys.LicDLLPathValue);
            writeLog("");
        }
        /// <summary>
        /// Writes one line per file in the program folder: the name padded to 50 characters, the
        /// last-write time padded to 50, then the file version. For example "a.dll" (5 characters)
        /// gets 45 spaces. Names of 50 or more characters are written unpadded. An exception stops
        /// the whole scan and logs the file name being processed.
        /// </summary>
        private static void ScanProgramPath()
        {
            string sFileName = "";
            try
            {
                writeLog("PROGRAM PATH CONTENTS");
                string strText="";
                int spaceCount = 0;
                if (Directory.Exists(EASLRegkeys.ProgPathValue))
                {
                    string[] sa = Directory.GetFiles(EASLRegkeys.ProgPathValue);
                    if (sa.Length > 0)
                    {
                        for (int i = 0; i < sa.Length; i++)
                        {
                            sFileName = Path.GetFileName(sa[i]);
                            System.DateTime created = File.GetLastWriteTime(sa[i]);
                            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(sa[i]);
                             // getWriter returns an append-mode writer the caller must close, or
                             // null after showing an error message.
                             TextWriter w = getWriter();
                             if (sFileName.Length < 50)
                             {
                                spaceCount = sFileName.Length;
                                strText = sFileName + new string(' ', 50-spaceCount);
                                w.Write(strText);
                             }
                             else
                             {
                                w.Write(sFileName);
                             }
                             // The date text comes from the current culture's DateTime.ToString,
                             // so its length and the padding vary by locale.
                             spaceCount = created.ToString().Length;
                             strText = created.ToString() + new string(' ', 50 - spaceCount);
                             w.Write(strText);
                             w.Write(fvi.FileVersion);
                             w.WriteLine();
                             w.Close();
                        }
                    }
                }
                else
                {
                    writeLog(EASLRegkeys.ProgPathValue + " not found!");
                }
                writeLog("");
            }
            catch (Exception ex)
            {
                writeLog("Error in ScanProgramPath: " + sFileName + ", " + ex.Message);
            }
        }
        /// <summary>
        /// Shares sLogFile with writeLog so the column output lands in the same log in order.
        /// </summary>
        private static TextWriter getWriter()
        {
            try
            {
                return new StreamWriter(sLogFile, true);
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        private static void writeLog(string sText)
        {
            try
            {
                TextWriter w = new StreamWriter(sLogFile, true);
                w.WriteLine(sText);
                w.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Directory.Exists is false for an empty path, so the log falls back to the executable's
        /// folder when the UserData value was never read.
        /// </summary>
        private static void getLogFile()
        {
            string sLogFilePath = EASLRegkeys.UserDataPathValue;
            if (Directory.Exists(sLogFilePath))
            {
                sLogFile = sLogFilePath + "\\EASLInfo.log";
            }
            else
            {
                string sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                sLogFile = sPath + "\\EASLInfo.log";
            }
        }
        /// <summary>
        /// Chooses the folder the same way getLogFile does, so the zip ends up beside the log. Each
        /// existing file is read whole into memory and stored under its bare file name. Errors go
        /// to the log and a message box; sZipFile then keeps the path if it was already set, and
        /// stays empty only when the failure came before that point.
        /// </summary>
        public static void createZip(string[] aFilenames, out string sZipFile)
        {
            sZipFile = "";
            try
            {
                string sLogFilePath = EASLRegkeys.UserDataPathValue;
                if (!Directory.Exists(sLogFilePath))
                {
                    sLogFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                sZipFile = sLogFilePath + "\\EASLInfo.zip";
                ZipOutputStream zipOut = new ZipOutputStream(File.Create(sZipFile));
                // Level 9 is the highest compression setting in SharpZipLib.
                zipOut.SetLevel(9);
                for (int i = 0; i < aFilenames.Length; i++)
                {
                    if (File.Exists(aFilenames[i]))
                    {
                        FileStream fileReader = File.OpenRead(aFilenames[i]);
                        byte[] buffer = new byte[fileReader.Length];
                        fileReader.Read(buffer, 0, buffer.Length);
                        ZipEntry entry = new ZipEntry(Path.GetFileName(aFilenames[i]));
                        // The entry index is the file's slot in the input array, so skipped slots
                        // leave gaps in the numbering.
                        entry.ZipFileIndex = i;
                        entry.Size = fileReader.Length;
                        zipOut.PutNextEntry(entry);
                        zipOut.Write(buffer, 0, buffer.Length);
                    }
                }
                // Finish writes the zip's central directory; without it the archive cannot be
                // opened.
                zipOut.Finish();
                zipOut.Close();
            }
            catch (Exception ex)
            {
                writeLog("Error in createZip: " + ex.Message);
                MessageBox.Show("Error in createZip: " + ex.Message, "Create Zip", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    /// <summary>
    /// Registry value names (constants) and the values read for them (statics), shared by every
    /// step in Program; the values stay empty strings until ReadRegistryKeys fills them.
    /// </summary>
    class EASLRegkeys
    {
        public const string ProgPath = "Program Path";
        public const string AppDataPath = "AppData Path";
        public const string UserDataPath = "UserData Path";
        public const string LicFilesPath = "Licence Files Path";
        public const string LicDLLPath = "Licencing DLL";
        public static string ProgPathValue = "";
        public static string AppDataPathValue = "";
        public static string UserDataPathValue = "";
        public static string LicPathValue = "";
        public static string LicDLLPathValue = "";

    }
}
