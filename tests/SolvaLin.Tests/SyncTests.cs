/*
 * Runs the app's sync against a real SFTP server and checks both sides: the phone's Outbox, Forms
 * and MobileData folders and the server folders under Root. HomeScreen gives each test a logged-in
 * phone whose Outbox files hold "data of" plus their name, so uploads are matched by content. The
 * constructor runs before every test, failing at once when the server cannot be reached and
 * emptying the server folders of files left by earlier tests. All tests share one server, and one
 * of them stops and restarts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>
    /// Sync against the machine's own SFTP server (.ci/sftp-server): the app's host points at 127.0.0.1 and
    /// the account K-Acme is chrooted to <see cref="Root"/>, whose folders the tests fill and read directly.
    /// </summary>
    public class SyncTests
    {
        const string Root = "/srv/solvalin-sftp/K-Acme";

        public SyncTests()
        {
            try
            {
                using var probe = new TcpClient();
                // The probe tries port 22 on the host the app uses, with five seconds to connect.
                if (!probe.ConnectAsync("ie1.hostedftp.com", 22).Wait(5000)) throw new TimeoutException();
            }
            catch (Exception e)
            {
                // Failing here gives the start instruction instead of a sync error later in the
                // test.
                Assert.Fail("The SFTP server is not running (start it with `.ci/sftp-server start`): " + e.Message);
            }
            // Only files are removed; folders a test creates stay.
            foreach (var dir in new[] { "Forms", "MobileSends", "bob" })
                foreach (var f in Directory.GetFiles(Path.Combine(Root, dir))) File.Delete(f);
        }

        static Phone HomeScreen(string user, params string[] outbox)
        {
            var phone = new Phone("COMPANY=Acme", "USERNAME=" + user);
            phone.Start();
            // Login comes first, so the Outbox files are written with the phone already on the
            // home screen.
            phone.Do("tap btnlogin");
            foreach (var f in outbox) File.WriteAllText(Path.Combine(phone.DaldaRix, "Outbox", f), "data of " + f);
            return phone;
        }

        [Fact]
        public void SyncSendsTheOutboxAndFetchesFormsAndJobs()
        {
            using var phone = HomeScreen("bob", "J1_1.jpg", "J1.MRK");
            // A finished job's marker takes its job file along.
            Directory.CreateDirectory(Path.Combine(phone.DaldaRix, "MobileData", "J1"));
            File.WriteAllText(Path.Combine(phone.DaldaRix, "MobileData", "J1", "J1.JFL"), "data of J1.JFL");
            File.WriteAllText(Path.Combine(Root, "Forms", "X.JSN"), "{\"Name\":\"A\"}");
            File.WriteAllText(Path.Combine(Root, "bob", "job.JFL"), "{_FOID:\"1\"},");

            // The marker and its job file count as one job.
            Assert.Contains("Toast: Sent 1 jobs and 1 photos, received 1 forms and 1 jobs", phone.Do("tap btnSync"));
            foreach (var f in new[] { "J1.JFL", "J1_1.jpg", "J1.MRK" })
                Assert.Equal("data of " + f, File.ReadAllText(Path.Combine(Root, "MobileSends", f)));
            // Exactly three files arrive: the job file, the photo and the marker.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(Root, "MobileSends")).Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(phone.DaldaRix, "Outbox")));
            Assert.Equal("{\"Name\":\"A\"}", File.ReadAllText(Path.Combine(phone.DaldaRix, "Forms", "X.JSN")));
            // A downloaded job goes into a folder named after the file and is removed from the
            // server.
            Assert.Equal("{_FOID:\"1\"},", File.ReadAllText(Path.Combine(phone.DaldaRix, "MobileData", "job", "job.JFL")));
            Assert.False(File.Exists(Path.Combine(Root, "bob", "job.JFL")));
            // The job list shows the sent job and the downloaded one, the latter as Ongoing.
            Assert.Contains("listView ListView [J1: ", phone.Do("tap btnJobs"));
            Assert.Contains("| job: Ongoing", phone.Screen);
        }

        [Fact]
        public void AReSyncReplacesAFormThatWasUsedAndKeepsIt()
        {
            using var phone = HomeScreen("bob");
            File.WriteAllText(Path.Combine(Root, "Forms", "Hydrant.JSN"), "{FeatureType:\"Point\"},\r\n{FieldName:\"Number\",FieldType:\"Text\"},\r\n");
            // The form is downloaded, opened and cancelled, then synced again, so the second sync
            // replaces a form already used.
            phone.Do("tap btnSync", "tap btnRecord", "tap lstForms 0", "tap CancelFormButton", "press Yes", "tap btnSync");
            Assert.Contains("Toast: Sent 0 jobs and 0 photos, received 1 forms", phone.Screen);
            // No dialog is shown for the replacement, and the form is kept.
            Assert.DoesNotContain("[dialog]", phone.Screen);
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "Forms", "Hydrant.JSN")));
        }

        [Fact]
        public void AUserWithoutAServerFolderIsToldTheSyncFailedAfterTheOutboxIsSent()
        {
            // Root has no folder for this user, so fetching jobs fails.
            using var phone = HomeScreen("carol", "J1.JFL");
            string screen = phone.Do("tap btnSync");
            Assert.Contains("[dialog] Sync failed: ", screen);
            Assert.DoesNotContain("Toast", screen);
            // The Outbox is sent before the failing fetch, so the file is already on the server.
            Assert.True(File.Exists(Path.Combine(Root, "MobileSends", "J1.JFL")));
            phone.Do("press Ok");
            Assert.Equal("MainController", phone.Activity);
        }

        /// <summary>
        /// A file that does not get across stays where it was: an Outbox job whose name the office's folder
        /// already holds as a folder (the rename after the upload fails) stays in the Outbox, and a job the
        /// account may not read stays on the server.
        /// </summary>
        [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        public void AFileThatFailsToSyncIsKeptWhereItWas()
        {
            using var phone = HomeScreen("bob", "J1.JFL", "J2.JFL");
            // A folder named J2.JFL in MobileSends takes the name the upload's rename needs.
            string inTheWay = Path.Combine(Root, "MobileSends", "J2.JFL"), locked = Path.Combine(Root, "bob", "locked.JFL");
            Directory.CreateDirectory(inTheWay);
            File.WriteAllText(Path.Combine(inTheWay, "office.txt"), "");
            File.WriteAllText(Path.Combine(Root, "bob", "job.JFL"), "{_FOID:\"1\"},");
            File.WriteAllText(locked, "{_FOID:\"2\"},");
            // Mode None removes all permissions, so the server account cannot read the file.
            File.SetUnixFileMode(locked, UnixFileMode.None);
            try
            {
                Assert.Contains("[dialog] Error while downloading the file.: Permission denied", phone.Do("tap btnSync"));
                // The dialog does not hold up the sync, which goes on to its end.
                Assert.True(SpinWait.SpinUntil(() => { phone.Device.Settle(); phone.Do(""); return phone.Device.Printed.Any(p => p.StartsWith("Toast: Sent")); }, 30000));
                // Only J2.JFL, whose rename failed, stays in the Outbox.
                Assert.Equal(new[] { "J2.JFL" }, Directory.GetFiles(Path.Combine(phone.DaldaRix, "Outbox")).Select(Path.GetFileName));
                Assert.Equal("data of J1.JFL", File.ReadAllText(Path.Combine(Root, "MobileSends", "J1.JFL")));
                // The unreadable file stays on the server while the readable job is still fetched
                // and removed.
                Assert.True(File.Exists(locked));
                Assert.False(File.Exists(Path.Combine(Root, "bob", "job.JFL")));
                Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "MobileData", "job", "job.JFL")));
            }
            finally
            {
                // The constructor deletes only files, so the blocking folder is removed here.
                Directory.Delete(inTheWay, true);
            }
        }

        /// <summary>
        /// The app's host and port are fixed in its code, so this test stops the shared server and starts it
        /// again before it ends.
        /// </summary>
        [Fact]
        public void WithTheServerDownSyncShowsTheConnectErrorAndTheAppGoesOn()
        {
            using var phone = HomeScreen("bob", "J1.JFL");
            Server("stop");
            string screen;
            try
            {
                screen = phone.Do("tap btnSync");
            }
            finally
            {
                // Restarting in finally leaves the server running for later tests even if the tap
                // throws.
                Server("start");
            }
            Assert.Contains("[dialog] Exception occured while connecting to the server.: Connection refused", screen);
            // Pressing Ok closes the dialog and no second one appears.
            Assert.DoesNotContain("[dialog]", phone.Do("press Ok"));
            // The file stays in the Outbox after the failed connection, and the next sync sends
            // it.
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "Outbox", "J1.JFL")));
            Assert.Contains("Toast: Sent 1 jobs", phone.Do("tap btnSync"));
        }

        static void Server(string command)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, ".ci", "sftp-server"))) dir = Path.GetDirectoryName(dir);
            using var p = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(dir, ".ci", "sftp-server"), command }) { RedirectStandardOutput = true });
            // Output is read to the end so the script cannot block on a full pipe.
            p.StandardOutput.ReadToEnd();
            // The script must finish within sixty seconds with exit code 0.
            Assert.True(p.WaitForExit(60000) && p.ExitCode == 0, ".ci/sftp-server " + command + " failed");
        }
    }
}
