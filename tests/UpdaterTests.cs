/*
 * Runs the built Updater by mono against a temporary folder that holds a stand-alone Patcher.exe
 * with fixed text and, in some tests, a new launcher at maj/new_patcher.exe. The constructor fills
 * the folder and Dispose deletes it. The helpers start each process from "/" and poll xwininfo for
 * the dialog. Each test then reads the folder to judge the outcome: the content of Patcher.exe,
 * whether the new launcher is still in maj, and whether started.txt or update_error.log exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test copies the built Updater.exe into a new folder and starts it as a user would, with mono
    /// (the display comes from xvfb-run), once the solution has built it into bin/. They run one after
    /// another: the Updater ends every "Patcher".
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Compared after a run, this text shows whether Patcher.exe was kept or replaced.
        /// </summary>
        private const string OldPatcher = "old launcher";
        /// <summary>
        /// A shell script that writes its working directory to started.txt in that directory, so a
        /// test can tell that it ran and where.
        /// </summary>
        private const string NewPatcher = "#!/bin/sh\npwd > started.txt\n";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("updater-").FullName;

        private string PatcherExe => Path.Combine(dir, "Patcher.exe");
        private string NewPatcherExe => Path.Combine(dir, "maj", "new_patcher.exe");

        public UpdaterTests()
        {
            // Climbs four folders up from the test output to the solution's bin.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "bin", "Updater.exe"),
                Path.Combine(dir, "Updater.exe"));
            File.WriteAllText(PatcherExe, OldPatcher);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private void WriteNewPatcher()
        {
            Directory.CreateDirectory(Path.Combine(dir, "maj"));
            File.WriteAllText(NewPatcherExe, NewPatcher);
            // Marks the script executable so that it can be started as a program.
            Run("chmod", "+x " + NewPatcherExe);
        }

        private Process Start(string fileName, string arguments)
        {
            // Started from another folder: the Updater works on its own.
            return Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = "/" });
        }

        private Process StartUpdater()
        {
            return Start("mono", Path.Combine(dir, "Updater.exe"));
        }

        private void Run(string fileName, string arguments)
        {
            // Waits, so that chmod or chattr has finished before the next step.
            using (Process process = Start(fileName, arguments)) process.WaitForExit();
        }

        /// <summary>
        /// Asks xwininfo, until the Updater exits (a minute at most), whether its dialog's window is mapped on
        /// the display.
        /// </summary>
        private static bool DialogIsOnScreen(Process updater)
        {
            // 240 tries with 250 ms between them come to about 60 s, and the loop ends early,
            // returning false, once the Updater has exited.
            for (int i = 0; i < 240 && !updater.HasExited; i++)
            {
                var info = new ProcessStartInfo("xwininfo") { RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add("-name");
                info.ArgumentList.Add("Mise à jour du launcher");
                using (Process xwininfo = Process.Start(info))
                    if (xwininfo.StandardOutput.ReadToEnd().Contains("IsViewable")) return true;
                Thread.Sleep(250);
            }
            return false;
        }

        [Fact]
        public void U1_ReplacesEndsAndRestartsThePatcher()
        {
            WriteNewPatcher();
            // A copy of sleep named Patcher, in a folder other than the Updater's, stands for a
            // launcher that is already running.
            string sleeper = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "other")).FullName, "Patcher");
            File.Copy("/bin/sleep", sleeper);
            using (Process running = Start(sleeper, "300"))
            using (Process updater = StartUpdater())
            {
                Assert.True(DialogIsOnScreen(updater), "the dialog was not shown during the update");
                Assert.True(updater.WaitForExit(60000), "the Updater did not exit");
                Assert.True(running.WaitForExit(5000), "the running Patcher was not ended");
            }

            Assert.Equal(NewPatcher, File.ReadAllText(PatcherExe));
            Assert.False(File.Exists(NewPatcherExe));
            // The path written by pwd equals the test folder, so the new launcher ran there
            // although the Updater was started from "/".
            Assert.Equal(dir, File.ReadAllText(Path.Combine(dir, "started.txt")).Trim());
        }

        [Fact]
        public void U2_WithoutAnUpdateThePatcherStaysAndTheDialogStaysOpen()
        {
            using (Process updater = StartUpdater())
            {
                bool exited = updater.WaitForExit(8000);
                // Kills the Updater that is still running so that it doesn't outlast the test.
                if (!exited) updater.Kill();
                Assert.False(exited, "the Updater exited");
            }

            Assert.Equal(OldPatcher, File.ReadAllText(PatcherExe));
        }

        [Fact]
        public void U3_ALockedPatcherIsLeftAndTheNewOneNotStarted()
        {
            WriteNewPatcher();
            // Root may delete any file; an immutable one it may not.
            Run("chattr", "+i " + PatcherExe);
            try
            {
                using (Process updater = StartUpdater())
                    Assert.True(updater.WaitForExit(60000), "the Updater did not exit");
            }
            finally
            {
                // Lifts the immutable flag in finally, so that Dispose can still delete the folder
                // when an assertion fails.
                Run("chattr", "-i " + PatcherExe);
            }

            Assert.Equal(OldPatcher, File.ReadAllText(PatcherExe));
            Assert.True(File.Exists(NewPatcherExe));
            Assert.False(File.Exists(Path.Combine(dir, "started.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "update_error.log")));
        }
    }
}
