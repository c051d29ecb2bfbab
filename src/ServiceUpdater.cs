/*
 * Command-line updater that replaces installed executables with staged copies and restarts them;
 * the first argument selects the mode. "install" and "update_install" kill a named process, back
 * up the current executable as ".old", copy the new one over it and relaunch, then finish.
 * "update_check" stops a Windows service and reads an XML manifest of files with SHA-1 digests.
 * For each listed file it skips installed files that already match, applies a staged ".new" file
 * whose digest matches, and deletes a staged file that doesn't. It then restarts the service. Log
 * writes each step to a text file and to the event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using System.Security.Cryptography;

namespace ServiceMaintenance {
    internal class ServiceUpdater {
        private static string LogFile;
        private static void Main(string[] args) {
            // Every relative path and the LogFile location below depend on this, so they resolve
            // against the executable's own folder rather than the caller's working directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            LogFile = Environment.CurrentDirectory + "\\Log.log";

            // With no arguments nothing is done, but the run is still logged.
            if (args.Length == 0){
                Log(0, "No command given.");
                Log(0, "Finished.");
                return;
            }

            if (args[0] == "install") {
                Console.WriteLine("Installing systray update...");
                Log(0, "Installing updated files...");
                System.Threading.Thread.Sleep(1000);

                Process[] trayProcesses = Process.GetProcessesByName("systray");
                foreach (Process p in trayProcesses) {
                    Console.WriteLine("Found systray process. Killing...");
                    p.Kill();
                    System.Threading.Thread.Sleep(500);
                }

                // Example: with the program in C:\App, the staged C:\App\Update\systray.exe
                // replaces C:\App\systray.exe, and the previous copy is kept as
                // C:\App\systray.old.
                string UpdateFile = Environment.CurrentDirectory + "\\Update\\systray.exe";
                string MainFile = Environment.CurrentDirectory + "\\systray.exe";
                string DestFile = Path.GetDirectoryName(MainFile) + "\\" + Path.GetFileNameWithoutExtension(MainFile) + ".old";
                File.Copy(MainFile, DestFile, true);
                File.Copy(UpdateFile, MainFile, true);
                Console.WriteLine("Done.");

                Process process = new Process();
                // This is a relative name, taken against the directory set at startup.
                process.StartInfo.FileName = "systray.exe";
                if (args.Length > 1 && args[1] == "autostart") {
                    process.StartInfo.Arguments = "/autostart";
                }
                process.Start();
            }

            if (args[0] == "update_install") {
                Console.WriteLine("Installing service update...");
                string serviceFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ManualCut";
                // From here on, this mode's log lines go to the shared data folder instead of the
                // program folder.
                LogFile = serviceFolder + "\\Log.log";
                Log(0, "Installing updated service...");
                System.Threading.Thread.Sleep(1000);

                Process[] serviceProcesses = Process.GetProcessesByName("PriraVik");
                foreach (Process p in serviceProcesses) {
                    Console.WriteLine("Found PriraVik process. killing...");
                    p.Kill();
                    System.Threading.Thread.Sleep(500);
                }

                string NewBinary = serviceFolder + "\\PriraVik.exe";
                string BinaryPath = Environment.CurrentDirectory + "\\PriraVik.exe";
                string OldBinary = Path.GetDirectoryName(BinaryPath) + "\\" + Path.GetFileNameWithoutExtension(BinaryPath) + ".old";
                File.Copy(BinaryPath, OldBinary, true);
                File.Copy(NewBinary, BinaryPath, true);
                Console.WriteLine("Done.");

                Process process = new Process();
                process.StartInfo.FileName = "sc.exe";
                // The second argument is passed to sc.exe verbatim, so the caller supplies the
                // whole sc command line.
                if (args.Length > 1) {
                    process.StartInfo.Arguments = args[1];
                }
                process.Start();
            }

            // The install modes fall through to here too, so they log "Finished." and return
            // without running the update check.
            if (args[0] != "update_check") {
                Log(0, "Finished.");
                return;
            }

            Console.WriteLine("Checking for updates...");
            // update_check needs the service name as the second argument.
            string service = args[1];
            Log(0, "Service: " + service);

            bool copyExtraFiles = false;
            // The checks run in sequence on the rewritten value. So "systray" becomes
            // ManualCut_Systray and then ManualCut_Tray. Only "tray" also turns on copying the
            // extra files.
            if (service == "systray") {
                service = "ManualCut_Systray";
            }
            if (service == "ManualCut_Systray") {
                service = "ManualCut_Tray";
            }
            if (service == "tray") {
                service = "ManualCut_Tray";
                copyExtraFiles = true;
            }
            if (service == "update") {
                service = "ManualCut_Update";
            }
            Console.WriteLine("Using service " + service);

            ServiceController sc = new ServiceController(service);

            // WaitForStatus has no timeout here, so it blocks until the service reaches Running.
            // The service can then be stopped below.
            if (sc.Status == ServiceControllerStatus.StartPending){
                Log(0, "Service is in start pending state, its stuck. Please reboot!");
                sc.WaitForStatus(ServiceControllerStatus.Running);
            }

            if (sc.Status == ServiceControllerStatus.Running){
                Log(0, "Stopping " + service);
                sc.Stop();
            }
            Log(0, "Waiting for " + service + " to stop...");
            // The copies below need the service stopped so its files aren't in use. The extra
            // five-second pause comes after the service reports Stopped.
            sc.WaitForStatus(ServiceControllerStatus.Stopped);
            System.Threading.Thread.Sleep(5000);
            Log(0, service + " status: " + sc.Status);

            string programfile = Environment.CurrentDirectory + "\\ManualCut_Update.xml";
            String programfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Only the updater service reads its manifest from the shared data folder. The others
            // use the copy beside this executable.
            if (service == "ManualCut_Update"){
                programfile = programfolder + "\\ManualCut" + "\\ManualCut_Update.xml";
            }
            Log(0, "Config file must be in " + programfile);

            XmlDocument doc = new XmlDocument();
            // With no resolver, the manifest can't pull in external DTDs or entities while
            // loading.
            doc.XmlResolver = null;
            doc.Load(programfile);
            var result = doc.SelectNodes("//Files/SourceFile");

            foreach (XmlNode node in result) {
                String destName = node.Attributes["DestName"].Value;
                String file;
                // Example: DestName "Foo" and DestName "Foo.exe" both give the installed file
                // "Foo.exe".
                if (!destName.ToLower().EndsWith(".exe")){
                    file = destName + ".exe";
                }else{
                    file = destName.Replace(".exe","")+ ".exe";
                }

                // ComputeFileHash returns uppercase hex without dashes and the comparison is
                // case-sensitive, so manifest SHA values must be written in that form.
                if (node.Attributes["SHA"].Value == ComputeFileHash(Environment.CurrentDirectory + "\\" + file)){
                    continue;
                }

                // The staged file is DestName plus ".new", not the normalised ".exe" name.
                // Example: DestName "Foo" is staged as "Foo.new" and installed as "Foo.exe".
                String shafile = ComputeFileHash(Environment.CurrentDirectory + "\\" + node.Attributes["DestName"].Value + ".new");
                if (node.Attributes["SHA"].Value == shafile){
                    // A verified systray_update.exe is left staged and not applied here.
                    if (node.Attributes["DestName"].Value != "systray_update.exe"){
                        DownloadUpdate(node.Attributes["DestName"].Value);
                    }
                }else{
                    // A missing staged file also ends up here, since its sentinel hash never
                    // matches a hex digest.
                    Log(1, "Checksum mismatch for '" + node.Attributes["DestName"].Value + "': found '" + shafile + "', expected '" + node.Attributes["SHA"].Value + "'");
                    try {
                        if (File.Exists(Environment.CurrentDirectory + "\\" + node.Attributes["DestName"].Value + ".new")) {
                            File.Delete(Environment.CurrentDirectory + "\\" + node.Attributes["DestName"].Value + ".new");
                        }
                    }catch (Exception ex) {
                        Log(2, "Couldn't delete file '" + Environment.CurrentDirectory + "\\" + node.Attributes["DestName"].Value + ".new'. Reason: '" + ex.Message);
                        // A failed delete ends the whole check before sc.Start, so the service
                        // stays stopped.
                        return;
                    }
                }
            }

            // These are copied without a hash check, and a failure is only logged; the service is
            // still restarted.
            if (copyExtraFiles) {
                Log(1, "Copying additional files...");
                try {
                    string SourceFile = Environment.CurrentDirectory + "\\Update\\ManualCut.ini";
                    string DestFile = Environment.CurrentDirectory + "\\ManualCut.ini";
                    File.Copy(SourceFile, DestFile, true);
                    Log(0, "Copied " + SourceFile);

                    SourceFile = Environment.CurrentDirectory + "\\Update\\ManualCut.dll";
                    DestFile = Environment.CurrentDirectory + "\\ManualCut.dll";
                    File.Copy(SourceFile, DestFile, true);
                    Log(0, "Copied " + SourceFile);
                }catch (Exception ex){
                    Log(2, "Error copying file. Reason: " + ex.ToString());
                }
            }

            Log(0, "Starting " + service + "...");
            // This restarts the service whatever happened to the individual files.
            sc.Start();
            Log(0, "Finished.");
        }

        /// <summary>
        /// Installs one verified ".new" file from the current directory over its ".exe"
        /// counterpart, backing up the old copy and restoring it if the copy fails.
        /// </summary>
        private static void DownloadUpdate(string aFile){
            string file;
            if (aFile.ToLower().EndsWith(".exe")){
                file = aFile.Replace(".exe","") + ".exe";
            }else{
                file = aFile + ".exe";
            }
            string UpdateFile = Environment.CurrentDirectory + "\\" + aFile + ".new";
            string MainFile = Environment.CurrentDirectory + "\\" + file;

            // A file with no installed copy is simply moved into place, with no backup and no
            // process to stop.
            if (!File.Exists(MainFile)) {
                File.Copy(UpdateFile, MainFile, true);
                File.Delete(UpdateFile);
                Log(0, "Installed new file " + MainFile);
                return;
            }

            // GetProcessesByName matches names without extension, so the installed file's name is
            // looked up without its ".exe".
            Process[] running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file));
            foreach (Process p in running) {
                p.Kill();
                // Kill is asynchronous, so the copy waits until the process has exited and its
                // file is free. HasExited is polled because Mono's WaitForExit doesn't wait for a
                // process it didn't start.
                while (!p.HasExited) {
                    System.Threading.Thread.Sleep(100);
                }
            }

            try {
                // The file name always ends in "exe", so cutting three characters swaps the
                // extension. Example: C:\App\Foo.exe is backed up as C:\App\Foo.old.
                File.Copy(MainFile, MainFile.Remove(MainFile.Length - 3) + "old", true);
                Log(0, "Backed up to " + MainFile.Remove(MainFile.Length - 3) + "old");
                File.Copy(UpdateFile, MainFile, true);
                File.Delete(UpdateFile);
                Log(0, "Applied local update for " + MainFile);
            }
            catch (Exception ex){
                Log(2, "Couldn't copy '" + aFile + "'. Reason: " + ex.Message);
                try {
                    // This puts the backup back so a half-written executable isn't left behind. If
                    // the backup step itself had failed, an older ".old" may be what gets
                    // restored.
                    File.Copy(MainFile.Remove(MainFile.Length - 3) + "old", MainFile, true);
                    Log(1, "Fixed THE UPDATE OVERWRITING PROBLEM.");
                }
                catch (Exception ex2){
                    Log(2, "Couldn't restore '" + aFile + "'. Reason: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// The SHA-1 digest is returned as 40 uppercase hex characters. A missing file gets a fixed
        /// non-hex string, so it never equals a real digest.
        /// </summary>
        private static string ComputeFileHash(string filename){
            if (!File.Exists(filename)){
                return "NoNoNo";
            }
            using (FileStream fs = File.OpenRead(filename)){
                SHA1Managed sha = new SHA1Managed();
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
            }
        }
        /// <summary>
        /// Type 0 maps to Information, 1 to Warning, 2 to Error, and anything else to Warning. Both
        /// sinks swallow their own failures, so logging never throws into the update steps.
        /// </summary>
        private static void Log(short type, string message){
            EventLogEntryType SType;
            switch (type){
                case 0: SType = EventLogEntryType.Information; break;
                case 1: SType = EventLogEntryType.Warning; break;
                case 2: SType = EventLogEntryType.Error; break;
                default: SType = EventLogEntryType.Warning; break;
            }
            try{
                // Each line carries a bracketed local timestamp and the numeric type, and ends
                // with CRLF.
                File.AppendAllText(LogFile, DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]") + " Type " + type + " Message: " + message + "\r\n");
            }catch{
            }
            try{
                using (EventLog objEventLog = new EventLog()){
                    // The event log source and log share the same name.
                    objEventLog.Source = "MANUALCUT_UPDATE";
                    objEventLog.Log = "MANUALCUT_UPDATE";
                    objEventLog.WriteEntry(message, SType, 0);
                }
            }catch{
            }
        }
    }
}
