/*
 * A fresh machine for one run of the built launcher: its own copy of AkinLaunch.exe (so its own
 * trace log), home folder, Mono registry files and system drive, and the stand-in Akin.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace AkinLaunch.Tests
{
    public sealed class Sandbox : IDisposable
    {
        /// <summary>Where Mono puts the per-user start menu: its Start Menu folder is "".</summary>
        public const string UserStartMenuShortcut = "/Programs/DorneRix/Akin HyperSearch.lnk";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "akin-" + Guid.NewGuid().ToString("N"));

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(Root, "app"));
            File.Copy(typeof(TraceLogger).Assembly.Location, Path.Combine(Root, "app", "AkinLaunch.exe"));
        }

        public string Home => Path.Combine(Root, "home");
        public string SystemDrive => Path.Combine(Root, "sys");
        public string UserKey => Path.Combine(Home, ".mono/registry/CurrentUser/software/dornerix/akinhypersearch");
        public string MachineKey => Path.Combine(Root, "reg/LocalMachine/software/dornerix/akinhypersearch");
        public string GrStat => Path.Combine(Root, "reg/ClassesRoot/grstat2.d");
        public string UserClasses => Path.Combine(Home, ".mono/registry/CurrentUser/software/classes/bupdat3.f");

        /// <summary>Puts the stand-in Akin.exe into folder and returns the folder as installPath.</summary>
        public string InstallAkin(string folder)
        {
            Directory.CreateDirectory(folder);
            var here = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
            File.Copy(Path.Combine(here, "../../../../../stubs/Akin.exe"), Path.Combine(folder, "Akin.exe"));
            return folder + "/";
        }

        /// <summary>Leaves the key as the installer stand-in does, with the desktop folder.</summary>
        public string Install(bool allUsers = false)
        {
            var installPath = InstallAkin(Path.Combine(Root, "install"));
            SetValues(allUsers ? MachineKey : UserKey, "installPath", installPath, "Eval", "");
            Directory.CreateDirectory(allUsers ? Path.Combine(SystemDrive, "Users/Public/Desktop") : Path.Combine(Home, "Desktop"));
            return installPath;
        }

        public static void SetValues(string key, params string[] namesAndValues)
        {
            Directory.CreateDirectory(key);
            var values = new XElement("values");
            for (int i = 0; i < namesAndValues.Length; i += 2)
                values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
            values.Save(Path.Combine(key, "values.xml"));
        }

        public static string GetValue(string key, string name)
        {
            var file = Path.Combine(key, "values.xml");
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        /// <summary>Runs mono AkinLaunch.exe args as the installer would and returns the trace log.</summary>
        public string Run(string args, Action whileRunning = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "app", "AkinLaunch.exe") + "\" " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = Root;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            info.EnvironmentVariables["SystemDrive"] = SystemDrive;
            var launcher = Process.Start(info);
            try
            {
                whileRunning?.Invoke();
                Assert.True(launcher.WaitForExit(60000), "AkinLaunch.exe did not exit");
            }
            finally
            {
                if (!launcher.HasExited) launcher.Kill();
            }
            return File.ReadAllText(Path.Combine(Root, "app", "AkinLaunchTrace.log")).TrimEnd();
        }

        /// <summary>The arguments the stand-in Akin.exe in folder was started with, or null.</summary>
        public static string Starts(string folder, int waitSeconds = 10)
        {
            var record = Path.Combine(folder, "Akin.exe.starts");
            for (int i = 0; i < waitSeconds * 10 && !File.Exists(record); i++) Thread.Sleep(100);
            return File.Exists(record) ? File.ReadAllText(record).Trim() : null;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
            if (File.Exists(UserStartMenuShortcut)) File.Delete(UserStartMenuShortcut);
        }
    }
}
