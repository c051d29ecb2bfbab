/*
 * Runs a built ServiceUpdater.exe under Mono in a throwaway install folder and checks what it
 * leaves behind: its log, service status files, event log entries and replaced files. Install
 * copies the program into a new temporary folder, seeds files through its indexer and builds list
 * entries with hashes. Each test then runs one command and inspects the result. ServiceFolderTests
 * creates the shared service folder before each of its tests and deletes it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// A fresh install folder holding the built ServiceUpdater.exe, run under Mono as a user would.
public class Install {
    /// <summary>
    /// A field initializer runs before the constructor body, so the folder exists before the copies
    /// into it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    public Install() {
        foreach (var name in new[] { "ServiceUpdater.exe", "sc.exe" }) {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Dir, name));
        }
    }

    public string this[string name] {
        get { return File.ReadAllText(Path.Combine(Dir, name)); }
        // Creating the parent first lets names such as "Update/ManualCut.ini" be seeded in one
        // assignment. For a plain name the parent is Dir itself, which already exists.
        set { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, name))); File.WriteAllText(Path.Combine(Dir, name), value); }
    }

    public bool Has(string name) => File.Exists(Path.Combine(Dir, name));

    /// <summary>
    /// Uppercase hex SHA-1 of the UTF-8 bytes. Entry("bad", "original") hashes "original", so a
    /// bad.new holding "tampered" cannot match it.
    /// </summary>
    public static string Entry(string destName, string content) =>
        $"<SourceFile DestName=\"{destName}\" SHA=\"{Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content)))}\"/>";

    /// <summary>
    /// A null eventLog leaves the event log variable unset. Each args element becomes exactly one
    /// argument, even if it contains a space.
    /// </summary>
    public string Run(string eventLog, params string[] args) {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Dir, "ServiceUpdater.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Mono's IO map makes Windows-style paths with backslashes or different letter case
        // resolve on Linux.
        start.Environment["MONO_IOMAP"] = "all";
        // A "local:" event log makes Mono write each entry as a file under the given folder, which
        // the tray test searches.
        if (eventLog != null) start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
        using var process = Process.Start(start);
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

public class ServiceUpdaterTests {
    [Fact]
    public void NoCommandLogsAndFinishes() {
        var app = new Install();
        app.Run(null);
        // The `$` anchor requires "Finished." to be the last log line, and both lines must end in
        // CRLF.
        Assert.Matches(@"Message: No command given\.\r\n.*Message: Finished\.\r\n$", app["Log.log"]);
    }

    [Fact]
    public void InstallKeepsOldTrayAndStartsNewOne() {
        var app = new Install();
        string stub = Path.Combine(AppContext.BaseDirectory, "systray.exe");
        app["systray.exe"] = "previous";
        Directory.CreateDirectory(Path.Combine(app.Dir, "Update"));
        File.Copy(stub, Path.Combine(app.Dir, "Update", "systray.exe"));
        string output = app.Run(null, "install", "autostart");
        Assert.Equal("previous", app["systray.old"]);
        Assert.Equal(File.ReadAllText(stub), app["systray.exe"]);
        Assert.Contains("systray started /autostart", output);
    }

    [Fact]
    public void UpdateCheckTrayAppliesVerifiedFilesAndRestartsService() {
        var app = new Install();
        app["ManualCut_Tray.service"] = "Running";
        app["agent.exe"] = "old agent";
        app["agent.new"] = "new agent";
        app["fresh.new"] = "fresh";
        app["current.exe"] = "current";
        app["bad.new"] = "tampered";
        app["Update/ManualCut.ini"] = "ini";
        app["Update/ManualCut.dll"] = "dll";
        // Four cases: agent's .new matches its hash, fresh has no old exe, current has no .new
        // file, and bad's .new fails the hash.
        app["ManualCut_Update.xml"] = "<Files>" + Install.Entry("agent", "new agent") + Install.Entry("fresh", "fresh")
            + Install.Entry("current", "current") + Install.Entry("bad", "original") + "</Files>";
        string events = Directory.CreateDirectory(Path.Combine(app.Dir, "events")).FullName;
        app.Run(events, "update_check", "tray");
        string log = app["Log.log"];
        Assert.Contains("Stopping ManualCut_Tray", log);
        Assert.Equal("Running", app["ManualCut_Tray.service"]);
        Assert.Equal("new agent", app["agent.exe"]);
        Assert.Equal("old agent", app["agent.old"]);
        Assert.False(app.Has("agent.new"));
        Assert.Equal("fresh", app["fresh.exe"]);
        // Because current has no .new file, the updater must not mention it in the log at all.
        Assert.DoesNotContain("'current'", log);
        Assert.False(app.Has("bad.new"));
        Assert.Contains("Type 1 Message: Checksum mismatch for 'bad'", log);
        Assert.Equal("ini", app["ManualCut.ini"]);
        Assert.Equal("dll", app["ManualCut.dll"]);
        // The checksum failure must appear both in Log.log and as an event entry whose file
        // records EntryType 2.
        Assert.Contains(Directory.GetFiles(events, "*", SearchOption.AllDirectories), entry =>
            File.ReadAllText(entry).Contains("EntryType: 2") && File.ReadAllText(entry).Contains("Checksum mismatch for 'bad'"));
    }

    [Fact]
    public void UpdateCheckSystrayRunsOnTrayWithoutExtraFiles() {
        var app = new Install();
        app["ManualCut_Tray.service"] = "Running";
        app["Update/ManualCut.ini"] = "ini";
        // With an empty list and the "systray" argument, the test expects no extra files copied
        // from Update, unlike with "tray".
        app["ManualCut_Update.xml"] = "<Files/>";
        app.Run(null, "update_check", "systray");
        Assert.Contains("Stopping ManualCut_Tray", app["Log.log"]);
        Assert.Equal("Running", app["ManualCut_Tray.service"]);
        Assert.False(app.Has("ManualCut.ini"));
    }

    [Fact]
    public void UpdateCheckStopsRunningCopyOfExeNamedInListAndWaitsForItToExit() {
        var app = new Install();
        app["ManualCut_Tray.service"] = "Running";
        // A program holding 512 MB takes a while to exit once killed, and its file can't be
        // written until then.
        File.Copy("/usr/bin/python3", Path.Combine(app.Dir, "x.exe"));
        app["x.exe.new"] = "new x";
        app["ManualCut_Update.xml"] = "<Files>" + Install.Entry("x.exe", "new x") + "</Files>";
        // 512 << 20 is 536,870,912 bytes held for 60 seconds. The updater must kill this process
        // and wait for it to exit before the copy over x.exe can succeed.
        using var running = Process.Start(Path.Combine(app.Dir, "x.exe"), "-c \"import time; b = b'x' * (512 << 20); time.sleep(60)\"");
        try {
            app.Run(null, "update_check", "systray");
            Assert.Equal("new x", app["x.exe"]);
        } finally {
            // Killing the process in finally means a failed assertion does not leave it running
            // for the full minute.
            if (!running.HasExited) running.Kill();
        }
    }
}

// Tests that use the service folder, CommonApplicationData\ManualCut (/usr/share/ManualCut under
// Mono), share one class so that they never run at once.
public class ServiceFolderTests : IDisposable {
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose run around every
    /// test in this class.
    /// </summary>
    const string ServiceFolder = "/usr/share/ManualCut";

    public ServiceFolderTests() {
        Directory.CreateDirectory(ServiceFolder);
    }

    public void Dispose() {
        Directory.Delete(ServiceFolder, true);
    }

    [Fact]
    public void UpdateInstallReplacesServiceBinaryAndRunsSc() {
        var app = new Install();
        File.WriteAllText(Path.Combine(ServiceFolder, "PriraVik.exe"), "new service");
        app["PriraVik.exe"] = "old service";
        // "start PriraVik" arrives as a single argument.
        app.Run(null, "update_install", "start PriraVik");
        Assert.Equal("new service", app["PriraVik.exe"]);
        Assert.Equal("old service", app["PriraVik.old"]);
        // Trim allows trailing whitespace after the status word in the file.
        Assert.Equal("Running", app["PriraVik.service"].Trim());
        Assert.Matches(@"Installing updated service\.\.\.\r\n.*Finished\.\r\n$", File.ReadAllText(Path.Combine(ServiceFolder, "Log.log")));
        // The log for this command goes to the service folder, not the install folder.
        Assert.False(app.Has("Log.log"));
    }

    [Fact]
    public void UpdateCheckUpdateReadsListFromServiceFolder() {
        var app = new Install();
        app["ManualCut_Update.service"] = "Running";
        app["systray_update.exe.new"] = "tray v2";
        File.WriteAllText(Path.Combine(ServiceFolder, "ManualCut_Update.xml"), "<Files>" + Install.Entry("systray_update.exe", "tray v2") + "</Files>");
        // Here the list is read from the service folder, and the .new file must be left in place.
        app.Run(null, "update_check", "update");
        Assert.Equal("Running", app["ManualCut_Update.service"]);
        Assert.True(app.Has("systray_update.exe.new"));
        Assert.False(app.Has("systray_update.exe"));
    }
}
