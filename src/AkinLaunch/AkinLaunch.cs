/*
 * Runs the post-install steps in three phases that share the allUsers flag and installPath:
 * argument handling, registry stamping, then shortcuts and starting the main executable. With
 * "Code" and a value, it inverts the value through AKINTransformer and, if the semicolon fields
 * pass the edition checks, stores the raw value in the machine key, then exits. "FIRSTSET",
 * optionally followed by "ALL", falls through to the later phases, and so does having no arguments
 * at all, in per-user mode. Every step appends to TraceLogger and flushes at once, so the log
 * shows how far a run got even when it ends early.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using DorneRix.Akin.ProductManagement;

namespace AkinLaunch
{
    /// <summary>
    /// Buffers timestamped messages in memory and appends them to a log file beside the executing
    /// assembly; each flush clears the buffer so an entry is written only once.
    /// </summary>
    public static class TraceLogger
    {
        private const string TraceLogFileName = "AkinLaunchTrace.log";
        /// <summary>
        /// The 100 is only the starting capacity; the list grows as entries are added.
        /// </summary>
        private static System.Collections.Generic.List<String> TraceLog = new System.Collections.Generic.List<String>(100);
        /// <summary>
        /// Resolved on the first flush and reused after that.
        /// </summary>
        private static String appDir = null;
        /// <summary>
        /// A null or empty message is dropped without being recorded; writeNow flushes right away,
        /// whereas Main calls WriteTraceLog itself after each entry.
        /// </summary>
        public static void AddNewTraceLogEntry(string customMessage = "", bool writeNow = false)
        {
            if (!string.IsNullOrEmpty(customMessage))
            {
                // Local time, a tab, then the message.
                var message = DateTime.Now.ToString() + "\t" + customMessage;
                TraceLog.Add(message);
                if (writeNow)
                {
                    WriteTraceLog();
                }
            }
        }

        /// <summary>
        /// Joins every buffered entry and appends them in a single call; when the buffer is empty
        /// nothing is touched and no file is created.
        /// </summary>
        public static void WriteTraceLog()
        {
            if (appDir == null)
            {
                appDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            var fileName = appDir + @"\" + TraceLogFileName;
            if ((TraceLog != null) && (TraceLog.Count > 0))
            {
                // Returns before clearing, so the entries stay buffered and go out with a later
                // successful flush.
                if (!System.IO.Directory.Exists(appDir)) return;
                var message = new System.Text.StringBuilder(1000);
                if ((TraceLog != null) && (TraceLog.Count > 0))
                {
                    foreach (var entry in TraceLog)
                    {
                        // Each entry is followed by a blank line in the file.
                        message.Append(entry + "\r\n\r\n");
                    }
                }
                // An append failure is swallowed so that logging can never stop the launcher.
                try
                {
                    System.IO.File.AppendAllText(fileName, message.ToString());
                }
                catch (Exception) { }
                // Clears even when the append threw, so entries from a failed write are not
                // retried.
                TraceLog.Clear();
            }
        }
    }

    class Program
    {
        /// <summary>
        /// The same subkey path is opened under either the machine hive or the user hive, depending
        /// on allUsers.
        /// </summary>
        private const string UserAkinSubRegistryKey = @"SOFTWARE\DorneRix\AkinHyperSearch";

        static void Main(string[] args)
        {
            // Chooses the registry hive and the shortcut folders used in the later phases.
            bool allUsers = false;
            TraceLogger.AddNewTraceLogEntry("AkinLaunch.exe is Running.");
            TraceLogger.WriteTraceLog();
            try
            {
                // If "FIRSTSET" is passed in, proceed with typical first run actions
                // otherwise if Code is entered on command line, set it in the registry and exit...

                // Registry Security considerations:
                // Akin runs in the Users permission space which does not permit HKLM registry write.
                // Therefore we require HKCU instead...which is mutually-exclusive to the ALl Users config condition.
                if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
                {
                    // The comparison is ordinal and ignores case, so "firstset" and "FIRSTSET"
                    // both match.
                    if (String.Compare(args[0], "FIRSTSET", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        TraceLogger.AddNewTraceLogEntry("AkinLaunch FIRSTSET");
                        TraceLogger.WriteTraceLog();
                        // "ALL" is read only as the second argument after FIRSTSET; any other
                        // second argument leaves per-user mode.
                        if ((args.Length > 1) && (String.Compare(args[1], "ALL", StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            allUsers = true;
                            TraceLogger.AddNewTraceLogEntry("AkinLaunch allUsers = true");
                            TraceLogger.WriteTraceLog();
                        }
                    }
                    else if (args.Length > 1)
                    {
                        TraceLogger.AddNewTraceLogEntry("AkinLaunch Not FIRSTSET");
                        TraceLogger.WriteTraceLog();

                        // With two or more arguments where the first is not "Code", or the value
                        // is empty, nothing returns here and control falls through to the
                        // first-run phases.
                        if ((String.Compare(args[0], "Code", StringComparison.OrdinalIgnoreCase) == 0) && !String.IsNullOrEmpty(args[1]))
                        {
                            TraceLogger.AddNewTraceLogEntry("AkinLaunch Code Provided");
                            TraceLogger.WriteTraceLog();
                            // An empty decode result skips validation, but the method still exits
                            // below.
                            String decodedCode = AKINTransformer.Invert(args[1]);
                            string[] parser = new string[] { };
                            if (!string.IsNullOrEmpty(decodedCode))
                            {
                                // The decoded text needs at least five fields, with the second
                                // exactly "AKIN" and the third one of the listed editions; for
                                // example, "a;AKIN;HSPRO;b;c" splits into five fields and passes,
                                // while "a;AKIN;HSPRO" has three and is ignored.
                                parser = decodedCode.Split(';');

                                // After Decoding and investigating, known Edition codes must be HS, HSPRO, HSDB or HSDE
                                if (parser.Length > 4)
                                    if ((parser[1] == "AKIN"))
                                        if ((parser[2] == "HS") || (parser[2] == "HSPRO") || (parser[2] == "HSDB") || (parser[2] == "HSDE"))
                                        {
                                            // The encoded argument is stored as given, not the
                                            // decoded text; opening or writing the machine key can
                                            // throw, which lands in the step-1 handler.
                                            RegistryKey UserKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UserAkinSubRegistryKey, true);
                                            UserKey.SetValue("Code", args[1]);
                                            
                                            // Remove Superfluous somehow created key!
                                            var regStat = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("GrStat2.d", false);
                                            // Deleted only when present, because DeleteSubKey
                                            // throws on a missing key.
                                            if (regStat != null)
                                            {
                                                regStat.Close();
                                                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKey("GrStat2.d");
                                            }

                                        }
                            }
                            // Exits whether or not the code passed validation; no shortcuts are
                            // made and nothing is launched.
                            TraceLogger.AddNewTraceLogEntry("AkinLaunch Exit Early 1");
                            TraceLogger.WriteTraceLog();
                            return;
                        }
                    }
                    else
                    {
                        // A single argument that is not FIRSTSET ends the run here.
                        TraceLogger.AddNewTraceLogEntry("AkinLaunch Exit Early 2");
                        TraceLogger.WriteTraceLog();
                        return; // Not code or setup - bail!
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in this phase ends the run before registry stamping, shortcuts or
                // launch.
                TraceLogger.AddNewTraceLogEntry("Error: Registry set error step 1" + ex.Message + " " + ex.StackTrace);
                TraceLogger.WriteTraceLog();
                return;
            }
            
            //
            // Get the path where the UI is currently installed.
            //
            String installPath = String.Empty;
            try
            {
                TraceLogger.AddNewTraceLogEntry("AkinLaunch Setting Registry Values");
                TraceLogger.WriteTraceLog();

                
                RegistryKey UserKey;
                // FIRSTSET ALL reads and stamps the machine key; every other path that reaches
                // here uses the current user's key.
                if (allUsers)
                {
                    UserKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(UserAkinSubRegistryKey, true);
                }
                else
                {
                    UserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserAkinSubRegistryKey, true);
                }

                // When the key is absent, installPath stays empty, so the first executable path
                // below is just the bare file name and is checked relative to the working
                // directory.
                if (UserKey != null)
                {
                    // Generate a UTC TimeStamp to identify when it was installed
                    DateTime utc = DateTime.UtcNow;
                    // The invariant culture fixes the layout as two-digit month, day and year
                    // separated by slashes, a 12-hour time with colons, and AM or PM; this layout
                    // contains no dot.
                    String timestamp = utc.ToString("MM/dd/yy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);

                    // Encode it
                    string trialStamp = AKINTransformer.Transform(timestamp);
                    // Set when a previously stored stamp decodes to text containing a dot; a stamp
                    // built by this method never contains one, so a dot marks a value in some
                    // other form.
                    bool requireSecondRegistrationEntry = false; 
                    // The old value is read and checked before it is overwritten below, so the dot
                    // test sees the previous run's stamp.
                    string regVal = UserKey.GetValue("Eval").ToString();
                    if (!String.IsNullOrEmpty(regVal))
                    {
                        regVal = AKINTransformer.Invert(regVal);
                        if (regVal.Contains("."))
                        {
                            requireSecondRegistrationEntry = true;
                        }
                    }
	                // Eval is replaced on every run that reaches this point.
	                UserKey.SetValue("Eval", trialStamp);

                    
                    // Work around a corrupted CLSID Registry key issue - It was caused because UserKey was Null 
                    // Putting in these additional registry keys ensures it works
                    // Complete the SecondRegistrationEntry meaning OfficeExtension Will know its okay to rebuild the command pools
                    // Issue exposed as "no verb named search"
                    var regStat = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("GrStat2.d", true);
                    // Mirrors the stamp into a CLSID value under the classes root; an existing
                    // value is kept unless it is empty or a dot was found in either stored value.
                    if (regStat != null)
                    {
                        var existingClsid = (string)(regStat.GetValue("CLSID"));
                        if (!String.IsNullOrEmpty(existingClsid))
                        {
                            // regVal is reused here; this dot check can also raise the flag that
                            // decides the user-hive write further down.
                            regVal = AKINTransformer.Invert(existingClsid);
                            if (regVal.Contains("."))
                            {
                                requireSecondRegistrationEntry = true;
                            }
                        }
                        if (String.IsNullOrEmpty(existingClsid) || requireSecondRegistrationEntry)
                        {
                            regStat.SetValue("CLSID", trialStamp);
                        }
                    }
                    else
                    {
                        // Created with the new stamp when the subkey does not exist yet.
                        regStat = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("GrStat2.d");
                        regStat.SetValue("CLSID", trialStamp);
                    }
                    // Reached on both branches, since either one leaves regStat non-null.
                    regStat.Close();

                    // We can now get the installpath
                    installPath = (String)UserKey.GetValue("installPath");

                    UserKey.Close();

                    // Only an existing user-hive key is changed; its STID value is set to an empty
                    // string, and nothing is created when it is missing.
                    if (requireSecondRegistrationEntry)
                    {
                        var UserClsidKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes\BUpdat3.f", true);
                        if (UserClsidKey != null)
                        {
                            UserClsidKey.SetValue("STID", String.Empty);
                        }
                    }
                }
                else
                {
                    TraceLogger.AddNewTraceLogEntry("Registry Key was NULL!");
                    TraceLogger.WriteTraceLog();
                }
            }
            catch(Exception ex)
            {
                // A registry failure here ends the run, so no shortcuts are made and nothing is
                // launched.
                TraceLogger.AddNewTraceLogEntry("Error: Registry set error step 2" + ex.Message + " " + ex.StackTrace);
                TraceLogger.WriteTraceLog();
                return;
            }

            //
            // Start Akin
            //


            String systemDrive = Environment.GetEnvironmentVariable("SystemDrive");

            // Set default program 
            String akinOperationsConsoleExecPath = installPath + @"Akin.exe";

            // Fallback location built from the system drive, used when the registry path gives no
            // file.
            String akinDefaultOperationsConsoleExecPath = systemDrive + @"\Program Files\DorneRix\Akin\Akin.exe";

            TraceLogger.AddNewTraceLogEntry("AkinLaunch Checking Install Path");
            TraceLogger.WriteTraceLog();
            // Example: if installPath is empty or stale, File.Exists fails and the fallback under
            // Program Files replaces it.
            if (!File.Exists(akinOperationsConsoleExecPath))
            {
                akinOperationsConsoleExecPath = akinDefaultOperationsConsoleExecPath;
                TraceLogger.AddNewTraceLogEntry("AkinLaunch Using Default Install Path");
                TraceLogger.WriteTraceLog();
            }

            // When neither path exists, Main ends quietly after logging, with no shortcuts and no
            // launch.
            if (File.Exists(akinOperationsConsoleExecPath))
            {
                TraceLogger.AddNewTraceLogEntry("AkinLaunch Setting Desktop and Start Menu Shortcuts");
                TraceLogger.WriteTraceLog();
                try
                {
                    // Create Desktop and Start Menu Entries
                    if (allUsers)
                    {

                        TraceLogger.AddNewTraceLogEntry("AkinLaunch Setting Desktop and Start Menu Shortcuts for ALL USERS");
                        TraceLogger.WriteTraceLog();

                        // Add proper shortcuts that do not start "EXE with wrong title"
                        String assistShortCutPath = systemDrive + "\\Users\\Public\\Desktop\\AKIN HyperSearch.lnk";
                        // One shell object creates both the desktop and the start-menu shortcuts
                        // in this branch.
                        var wsh1 = new IWshRuntimeLibrary.WshShell();
                        IWshRuntimeLibrary.IWshShortcut sc1 = (IWshRuntimeLibrary.IWshShortcut)wsh1.CreateShortcut(assistShortCutPath);
                        sc1.Description = @"AKIN HyperSearch";
                        sc1.WorkingDirectory = installPath;
                        sc1.TargetPath = akinOperationsConsoleExecPath;
                        // Every shortcut passes the same argument to the executable, which differs
                        // from the arguments used for the first-run launch below.
                        sc1.Arguments = "/NoArgNoArg";
                        sc1.Save();

                        // And Start Menu Version 
                        String assistMenuPath = systemDrive + "\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\DorneRix\\AKIN HyperSearch.lnk";
                        // The folder is created first because saving a shortcut into a missing
                        // folder fails.
                        if (!Directory.Exists(systemDrive + "\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\DorneRix"))
                            Directory.CreateDirectory(systemDrive + "\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\DorneRix");
                        IWshRuntimeLibrary.IWshShortcut sc2 = (IWshRuntimeLibrary.IWshShortcut)wsh1.CreateShortcut(assistMenuPath);
                        sc2.Description = @"AKIN HyperSearch";
                        sc2.WorkingDirectory = installPath;
                        sc2.TargetPath = akinOperationsConsoleExecPath;
                        sc2.Arguments = "/NoArgNoArg";
                        sc2.Save();
                    }
                    else
                    {
                        TraceLogger.AddNewTraceLogEntry("AkinLaunch Setting Desktop and Start Menu Shortcuts for Single User");
                        TraceLogger.WriteTraceLog();
                        // Per-user mode writes to the current user's desktop and start-menu
                        // folders instead of the public ones.
                        String assistShortCutPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\AKIN HyperSearch.lnk";
                        var wsh1 = new IWshRuntimeLibrary.WshShell();
                        IWshRuntimeLibrary.IWshShortcut sc1 = (IWshRuntimeLibrary.IWshShortcut)wsh1.CreateShortcut(assistShortCutPath);
                        sc1.Description = @"AKIN HyperSearch";
                        sc1.WorkingDirectory = installPath;
                        sc1.TargetPath = akinOperationsConsoleExecPath;
                        sc1.Arguments = "/NoArgNoArg";
                        sc1.Save();

                        // And Start Menu Version 
                        if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs" + "\\DorneRix"))
                            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs" + "\\DorneRix");
                        String assistMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs" + "\\DorneRix" +
                            "\\Akin HyperSearch.lnk";
                        IWshRuntimeLibrary.IWshShortcut sc2 = (IWshRuntimeLibrary.IWshShortcut)wsh1.CreateShortcut(assistMenuPath);
                        sc2.Description = @"AKIN HyperSearch";
                        sc2.WorkingDirectory = installPath;
                        sc2.TargetPath = akinOperationsConsoleExecPath;
                        sc2.Arguments = "/NoArgNoArg";
                        sc2.Save();
                    }

                    TraceLogger.AddNewTraceLogEntry("AkinLaunch DONE Setting Desktop and Start Menu Shortcuts");
                    TraceLogger.WriteTraceLog();
                    
                }
                catch (Exception ex)
                {
                    // A shortcut failure returns before the mail-client prompt and before the
                    // launch.
                    TraceLogger.AddNewTraceLogEntry("Error: Setting shortcuts" + ex.Message + " " + ex.StackTrace);
                    TraceLogger.WriteTraceLog();
                    TraceLogger.AddNewTraceLogEntry("Akin Launch Set shortcuts.");
                    TraceLogger.WriteTraceLog();
                    return;
                }

                TraceLogger.AddNewTraceLogEntry("AkinLaunch Checking Outlook Running.");
                TraceLogger.WriteTraceLog();

                // Test if Outlook is running and offer to restart it so the addin gets loaded
                try
                {
                    // The match is a case-insensitive substring test, so any process whose name
                    // contains the text counts as running.
                    if (IsProcessRunning("OUTLOOK"))
                    {
                        System.Windows.Forms.DialogResult result =  System.Windows.Forms.MessageBox.Show("In order to activate the Outlook addin so that AKIN can scan Outlook items, we will need to restart Outlook. Would you like us to restart Outlook?", "Restart Outlook", System.Windows.Forms.MessageBoxButtons.YesNo);
                        if (result == System.Windows.Forms.DialogResult.Yes)
                        {
                            // Ends every process with exactly this name; declining the prompt
                            // leaves it running and the launch still goes ahead.
                            KillProcess("OUTLOOK");
                            // The pause gives the killed process time to exit before the main
                            // application starts.
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));  // there is a chance for starting Akin before Outlook is actually terminated.
                        }
                    }
                }
                catch(Exception ex)
                {
                    // A failure here is only logged; the launch below still runs.
                    TraceLogger.AddNewTraceLogEntry("AkinLaunch ERROR Checking Outlook Running. " + ex.Message + " " + ex.StackTrace);
                    TraceLogger.WriteTraceLog();
                }

                // Run Akin.exe

                try
                {
                    TraceLogger.AddNewTraceLogEntry("AkinLaunch Starting Akin");
                    TraceLogger.WriteTraceLog();
                    // The child is started but never waited on, so the launcher exits right after
                    // Start returns.
                    ProcessStartInfo LaunchCommandLineApp = new ProcessStartInfo();
                    LaunchCommandLineApp.CreateNoWindow = true;
                    LaunchCommandLineApp.UseShellExecute = false;
                    LaunchCommandLineApp.FileName = akinOperationsConsoleExecPath;
                    LaunchCommandLineApp.WindowStyle = ProcessWindowStyle.Hidden;
                    // These flags are sent only on this first-run launch; the shortcuts send a
                    // different argument.
                    LaunchCommandLineApp.Arguments = "/AddToStartup /AppFirstTimeRun";
                    // Start the process with the info we specified.
                    var tempProcess = new Process();
                    tempProcess.StartInfo = LaunchCommandLineApp;
                    tempProcess.Start();
                }
                catch (Exception ex)
                {
                    TraceLogger.AddNewTraceLogEntry("Error: Starting AKIN " + ex.Message + " " + ex.StackTrace);
                    TraceLogger.WriteTraceLog();
                }
            }
        }

        /// <summary>
        /// Scans every process on the machine and returns true on the first name that contains
        /// processName, ignoring case; for example, "OUTLOOK" matches a process named "outlook".
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcesses();

            foreach (Process process in processes)
            {
                if (process.ProcessName.ToUpperInvariant().Contains(processName.ToUpperInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks up to retryCount times and sleeps after each miss, the last one included; with 3
        /// and 2 a process that never appears costs about 6 seconds, and a retryCount of 0 returns
        /// false with no check at all.
        /// </summary>
        public static bool IsProcessRunningWithRetry(string processName, int retryCount, int retryIntervalAsSeconds)
        {
            bool processFound = false;

            for (int counter = 0; !processFound && (counter < retryCount); counter++)
            {
                processFound = IsProcessRunning(processName);
                if (processFound)
                {
                    return true;
                }
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(retryIntervalAsSeconds));
            }

            return false;
        }

        /// <summary>
        /// Opens a file or program through the default start settings and returns true only when no
        /// exception was raised.
        /// </summary>
        public static bool StartProcess(string processNameOrFilePath)
        {
            string errorMsg = null;

            try
            {
                ProcessStartInfo procInfo = new ProcessStartInfo();
                procInfo.FileName = processNameOrFilePath;
                Process.Start(procInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The Win32 error ERROR_FILE_NOT_FOUND (2) selects the not-found text; any other
                // Win32 error selects the file-association text.
                if (ex.NativeErrorCode == 2)
                {
                    errorMsg = "The file was not found. Has it been moved or deleted?";
                }
                else
                {
                    errorMsg = "There does not appear to be an application associated with this file type on your system. Associate an application with this file type and then try again.";
                }
            }
            catch (Exception ex)
            {
                errorMsg = "An error occured and process " + processNameOrFilePath + " could not be opened. " + ex.Message + " " + ex.StackTrace;
            }

            return (!string.IsNullOrEmpty(errorMsg)) ? false : true;
        }

        /// <summary>
        /// Kills every process whose name matches exactly, without the extension; because the try
        /// wraps the whole loop, the first failed kill skips any processes left after it, and the
        /// error is ignored.
        /// </summary>
        public static void KillProcess(string processName)
        {
            try
            {
                Process[] proc = Process.GetProcessesByName(processName);
                if (proc.Length > 0)
                {
                    for (int i = 0; i < proc.Length; i++)
                    {
                        proc[i].Kill();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
