/*
 * Runs the built launcher in a fresh Sandbox for each test and checks what it leaves behind:
 * registry values under the Mono registry folders, shortcut files and whether Akin.exe started
 * with which arguments. The arguments passed to Run choose the branch; the trace log's last line
 * names how the launcher ended. The transformer tests check the round trip on which the stamp
 * checks depend.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using DorneRix.Akin.ProductManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AkinLaunch.Tests
{
    public class TransformerTests
    {
        [Fact]
        public void StampComesBackUnchanged()
        {
            // The stamp contains spaces, so the token is checked to have none; the launcher stores
            // it in the registry and passes it as one argument.
            var token = AKINTransformer.Transform("12/18/26 3:08:49 AM");
            Assert.DoesNotContain(" ", token);
            Assert.Equal("12/18/26 3:08:49 AM", AKINTransformer.Invert(token));
        }

        [Fact]
        public void MalformedOrEmptyValueGivesEmpty()
        {
            // The first two values take the early return; the other two reach the decoder, which
            // throws, so the catch returns String.Empty.
            foreach (var value in new[] { null, "", "not a code!", "//79" })
                Assert.Equal(String.Empty, AKINTransformer.Invert(value));
        }
    }

    public class CommandLineTests
    {
        const string FirstRunArguments = "/AddToStartup /AppFirstTimeRun";

        static void AssertFreshStamp(string eval)
        {
            // If Invert fails it returns String.Empty, and ParseExact then throws and fails the
            // test. The window of five minutes back to one minute ahead allows for a slow run and
            // expects the stamp in UTC.
            var stamp = DateTime.ParseExact(AKINTransformer.Invert(eval), "MM/dd/yy h:mm:ss tt", CultureInfo.InvariantCulture);
            Assert.InRange(stamp, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
        }

        static void AssertShortcut(string path, string installPath)
        {
            // The four lines are in the order WshShortcut.Save writes them: target, arguments,
            // working folder and description. installPath already ends in "/".
            Assert.Equal(new[] { installPath + "Akin.exe", "/NoArgNoArg", installPath, "AKIN HyperSearch" }, File.ReadAllLines(path));
        }

        [Fact]
        public void InvalidCodeIsRefused()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install(allUsers: true);
                // This preset CLSID must survive the refused code.
                Sandbox.SetValues(box.GrStat, "CLSID", "kept");
                Assert.EndsWith("AkinLaunch Exit Early 1", box.Run("Code not-a-code"));
                Assert.Null(Sandbox.GetValue(box.MachineKey, "Code"));
                Assert.Equal("kept", Sandbox.GetValue(box.GrStat, "CLSID"));
                // The launcher has already exited, so a single check with no wait is enough.
                Assert.Null(Sandbox.Starts(installPath, 0));
            }
        }

        [Fact]
        public void FirstRunForCurrentUser()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                Assert.EndsWith("AkinLaunch Starting Akin", box.Run("FIRSTSET"));
                var eval = Sandbox.GetValue(box.UserKey, "Eval");
                AssertFreshStamp(eval);
                // First run copies the new Eval stamp into GrStat's CLSID.
                Assert.Equal(eval, Sandbox.GetValue(box.GrStat, "CLSID"));
                AssertShortcut(Path.Combine(box.Home, "Desktop/AKIN HyperSearch.lnk"), installPath);
                AssertShortcut(Sandbox.UserStartMenuShortcut, installPath);
                Assert.Equal(FirstRunArguments, Sandbox.Starts(installPath));
            }
        }

        [Fact]
        public void FirstRunForAllUsers()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install(allUsers: true);
                // "ALL" switches the launcher to the machine key, the public desktop and the
                // shared start menu under SystemDrive.
                Assert.EndsWith("AkinLaunch Starting Akin", box.Run("FIRSTSET ALL"));
                var eval = Sandbox.GetValue(box.MachineKey, "Eval");
                AssertFreshStamp(eval);
                Assert.Equal(eval, Sandbox.GetValue(box.GrStat, "CLSID"));
                AssertShortcut(Path.Combine(box.SystemDrive, "Users/Public/Desktop/AKIN HyperSearch.lnk"), installPath);
                AssertShortcut(Path.Combine(box.SystemDrive, "ProgramData/Microsoft/Windows/Start Menu/Programs/DorneRix/AKIN HyperSearch.lnk"), installPath);
                Assert.Equal(FirstRunArguments, Sandbox.Starts(installPath));
            }
        }

        [Fact]
        public void DefaultInstallPathIsUsedWhenInstallPathHasNoAkin()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                // SetValues rewrites the whole values.xml, so Eval has to be given again. The new
                // installPath points at a folder with no Akin.exe, which makes the launcher fall
                // back to the Program Files folder.
                Sandbox.SetValues(box.UserKey, "installPath", box.Root + "/", "Eval", "");
                var fallback = box.InstallAkin(Path.Combine(box.SystemDrive, "Program Files/DorneRix/Akin"));
                Assert.Contains("AkinLaunch Using Default Install Path", box.Run("FIRSTSET"));
                Assert.Equal(FirstRunArguments, Sandbox.Starts(fallback));
                Assert.Null(Sandbox.Starts(installPath, 0));
            }
        }

        [Fact]
        public void YesToOutlookPromptRestartsOutlook()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                var outlookPath = Path.Combine(box.Root, "OUTLOOK");
                // A copy of sleep named OUTLOOK runs for 600 seconds, so the launcher finds an
                // Outlook process and asks whether to restart it.
                File.Copy("/bin/sleep", outlookPath);
                using (var outlook = Process.Start(outlookPath, "600"))
                {
                    try
                    {
                        box.Run("FIRSTSET", () =>
                        {
                            var window = "";
                            // Polls every 500 ms for up to 30 seconds until the prompt window
                            // appears.
                            for (int i = 0; i < 60 && window == ""; i++)
                            {
                                Thread.Sleep(500);
                                window = Xdotool("search --name \"Restart Outlook\"");
                            }
                            Assert.NotEqual("", window);
                            // Return answers yes to the prompt. Only the first window id is used
                            // when more than one window matches.
                            Xdotool("key --window " + window.Split('\n')[0] + " Return");
                        });
                        // Answering yes must end the OUTLOOK process within five seconds, before
                        // Akin starts.
                        Assert.True(outlook.WaitForExit(5000), "OUTLOOK still runs");
                        Assert.Equal(FirstRunArguments, Sandbox.Starts(installPath));
                    }
                    finally
                    {
                        // Keeps the sleep process from outliving a failed test for ten minutes.
                        if (!outlook.HasExited) outlook.Kill();
                    }
                }
            }
        }

        static string Xdotool(string arguments)
        {
            var info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var xdotool = Process.Start(info))
            {
                // Reads all output before waiting so that a full pipe cannot block xdotool. A
                // search with no match gives "".
                var output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void SingleUnknownArgumentExitsEarly()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                Assert.EndsWith("AkinLaunch Exit Early 2", box.Run("x"));
                // A single unknown argument ends the run before anything is written: Eval keeps
                // the "" that Install set, and GrStat is never created.
                Assert.Equal("", Sandbox.GetValue(box.UserKey, "Eval"));
                Assert.False(Directory.Exists(box.GrStat));
                Assert.Null(Sandbox.Starts(installPath, 0));
            }
        }
    }

    public class BranchTests
    {
        [Theory]
        [InlineData("1.0.2", true)]
        [InlineData("12/01/26 1:00:00 AM", false)]
        public void EarlierStampWithADotRenewsClsidAndClearsStid(string earlierStamp, bool renewed)
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                Sandbox.SetValues(box.UserKey, "installPath", installPath, "Eval", AKINTransformer.Transform(earlierStamp));
                Sandbox.SetValues(box.GrStat, "CLSID", AKINTransformer.Transform("earlier"));
                Sandbox.SetValues(box.UserClasses, "STID", "earlier");
                box.Run("FIRSTSET");
                // The renewed CLSID equals whatever Eval the launcher wrote during this run, so it
                // is read back afterwards.
                var clsid = renewed ? Sandbox.GetValue(box.UserKey, "Eval") : AKINTransformer.Transform("earlier");
                Assert.Equal(clsid, Sandbox.GetValue(box.GrStat, "CLSID"));
                Assert.Equal(renewed ? "" : "earlier", Sandbox.GetValue(box.UserClasses, "STID"));
            }
        }

        [Fact]
        public void MissingKeyAndNoAkinEndQuietly()
        {
            using (var box = new Sandbox())
            {
                // The desktop folder exists, so a missing shortcut is caused by the missing key
                // and not by a missing folder.
                Directory.CreateDirectory(Path.Combine(box.Home, "Desktop"));
                var log = box.Run("FIRSTSET");
                Assert.Contains("Registry Key was NULL!", log);
                Assert.EndsWith("AkinLaunch Using Default Install Path", log);
                Assert.False(Directory.Exists(box.GrStat));
                Assert.False(File.Exists(Path.Combine(box.Home, "Desktop/AKIN HyperSearch.lnk")));
            }
        }

        [Fact]
        public void CodeOfAnotherFormIsRefused()
        {
            using (var box = new Sandbox())
            {
                box.Install(allUsers: true);
                // Each text changes one thing in turn: the number of ';' fields, the second field
                // or the third field.
                foreach (var text in new[] { "a;AKIN;HS;b", "a;OTHER;HS;b;c", "a;AKIN;XX;b;c" })
                {
                    // No text is accepted, so the Code value stays absent after every attempt.
                    Assert.EndsWith("AkinLaunch Exit Early 1", box.Run("Code " + AKINTransformer.Transform(text)));
                    Assert.Null(Sandbox.GetValue(box.MachineKey, "Code"));
                }
            }
        }

        [Fact]
        public void EmptyCodeFallsThroughToFirstRun()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                // The quotes pass an empty second argument; an empty code is not refused and the
                // run continues as a first run.
                Assert.EndsWith("AkinLaunch Starting Akin", box.Run("Code \"\""));
                Assert.Equal("/AddToStartup /AppFirstTimeRun", Sandbox.Starts(installPath));
            }
        }

        [Fact]
        public void ShortcutThatCannotBeSavedStopsTheLaunch()
        {
            using (var box = new Sandbox())
            {
                var installPath = box.Install();
                // Without the desktop folder, writing the shortcut file throws, and the launcher
                // must stop before starting Akin.
                Directory.Delete(Path.Combine(box.Home, "Desktop"));
                Assert.Contains("Error: Setting shortcuts", box.Run("FIRSTSET"));
                Assert.Null(Sandbox.Starts(installPath, 0));
            }
        }
    }
}
