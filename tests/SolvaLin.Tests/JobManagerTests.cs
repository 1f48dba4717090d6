/*
 * Tests the Job Manager screen over jobs made as folders under DaldaRix/MobileData, each holding a
 * <job>.JFL and maybe a <job>.FIN, plus map-pack .ZMP files and CSV imports from Download. The
 * JobManager helper seeds storage, starts the app, logs in and opens the screen, so each test
 * begins at the job list. The other helpers find a job's files, find its list row and build zip
 * map packs. The tests cover listing, adding, continuing with map unpacking and reprojection,
 * finishing with its queue, summary and partner hand-off, reopening, deleting and CSV import.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SolvaLin.Tests
{
    public class JobManagerTests
    {
        /// <summary>
        /// Storage-relative prefix for job folders, used when seeding files before the app starts.
        /// </summary>
        const string MobileData = "DaldaRix/MobileData/";

        /// <summary>A logged-in phone on the Job Manager screen, with these files (path in storage, then text).</summary>
        static Phone JobManager(string[] config, params string[] files)
        {
            // Company and user names are appended so the saved settings let the start go straight
            // to login.
            var phone = new Phone(config.Concat(new[] { "COMPANY=Acme", "USERNAME=bob" }).ToArray());
            // files comes in pairs of path and text, so an odd count would read past its end.
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(phone.Storage, files[i])));
                File.WriteAllText(Path.Combine(phone.Storage, files[i]), files[i + 1]);
            }
            phone.Start();
            phone.Do("tap btnlogin", "tap btnJobs");
            return phone;
        }

        /// <summary>
        /// A job's files live in a folder of its own name and share that name, e.g. J1 gives
        /// MobileData/J1/J1.JFL.
        /// </summary>
        static string JobFile(Phone phone, string job, string ext) => Path.Combine(phone.DaldaRix, "MobileData", job, job + ext);

        /// <summary>The list's row of a job; rows come in the folder's order.</summary>
        static int Row(Phone phone, string job)
        {
            var list = (Android.Widget.ListView)phone.Device.FindView("listView");
            // Matching "job:" with the colon stops J1 from matching a J10 row; First throws when
            // no row matches.
            return Enumerable.Range(0, list.Count).First(i => list.GetItemAtPosition(i).ToString().StartsWith(job + ":"));
        }

        static void MapPack(string file, params string[] entries)
        {
            // Entries are written with the names given, so a pack can carry a bare file path, a
            // folder entry or "../" names.
            using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
            foreach (var e in entries)
                using (var w = new StreamWriter(zip.CreateEntry(e).Open())) if (!e.EndsWith("/")) w.Write("tile " + e);
        }

        [Fact]
        public void TheListShowsTheOngoingJobsAndATapToastsTheDescription()
        {
            // J1 is ongoing, while Old's .FIN marks it finished and keeps it off the default list.
            using var phone = JobManager(new string[0], MobileData + "J1/J1.JFL", "{_FOID:\"1\",JobDesc:\"Main street\"},\r\n",
                MobileData + "Old/Old.JFL", "{},", MobileData + "Old/Old.FIN", "Finished");
            // The row text reads name, state, age in days and file size.
            Assert.Contains("listView ListView [J1: Ongoing  0 Days 1Kb]", phone.Screen);
            // Tapping a row toasts the job card's JobDesc.
            Assert.Contains("Toast: Main street", phone.Do("tap listView 0"));
        }

        /// <summary>Until DataEntryController is in the build, the data entry screen's intent is only printed.</summary>
        [Fact]
        public void AddMakesANewJobThroughTheJobCard()
        {
            using var phone = JobManager(new string[0]);
            // The job card's first field takes the name, and saving returns to the Job Manager
            // with J9 made.
            phone.Do("tap bJobManAddJob", "tap list 0", "type edtEditValue J9", "tap btnEditOk", "tap SaveFormButton");
            Assert.Equal("JobManagerController", phone.Activity);
            Assert.StartsWith("{_FOID:", File.ReadAllText(JobFile(phone, "J9", ".JFL")));
            Assert.Contains("J9: Ongoing", phone.Screen);

            // The same name again is refused.
            phone.Do("tap bJobManAddJob", "tap list 0", "type edtEditValue J9", "tap btnEditOk", "tap SaveFormButton");
            // A name already in use is refused with this message rather than overwriting J9.
            Assert.Contains("Name cannot empty or duplicate", phone.Screen);
        }

        /// <summary>The map pack names its folder only in its file's path, as many zip tools write it.</summary>
        [Fact]
        public void ContinueMakesTheJobCurrentUnpacksItsMapsAndProjectsItsPoints()
        {
            // PROJECTION=UKOSTN makes Continue rewrite the job's point geometry into that
            // projection.
            using var phone = JobManager(new[] { "PROJECTION=UKOSTN" }, MobileData + "J1/J1.JFL", "{_FOID:\"1\",_GEOM:\"POINT(-1.5 52.1 10)\"},\r\n");
            // The pack has only the file entry "tiles/a.png", no separate folder entry.
            MapPack(JobFile(phone, "J1", ".ZMP"), "tiles/a.png");
            phone.Do("tap listView 0", "tap bJobManContinue");

            Assert.Contains("txtCurrentJob TextView \"Job: J1\"", phone.Screen);
            Assert.Equal("J1", phone.Config("CURRENTJOB"));
            // Unpacking lands under OS Data, with the folder taken from the file's path.
            Assert.Equal("tile tiles/a.png", File.ReadAllText(Path.Combine(phone.DaldaRix, "OS Data", "tiles", "a.png")));
            // The point is rewritten in place to three decimals; the rest of the line is
            // unchanged.
            Assert.Equal("{_FOID:\"1\",_GEOM:\"POINT(434346.507 244746.980 -38.484)\"},\r\n", File.ReadAllText(JobFile(phone, "J1", ".JFL")));
        }

        [Fact]
        public void AMapPackReplacesTheFoldersItNamesAndWritesNothingOutsideTheMapsFolder()
        {
            using var phone = JobManager(new string[0], MobileData + "J1/J1.JFL", "{},");
            string tiles = Path.Combine(phone.DaldaRix, "OS Data", "tiles");
            Directory.CreateDirectory(tiles);
            File.WriteAllText(Path.Combine(tiles, "old.png"), "old");
            // "tiles/" names the folder to replace, and "../escape.txt" would land one level above
            // the maps folder if its path were followed.
            MapPack(JobFile(phone, "J1", ".ZMP"), "tiles/", "tiles/a.png", "../escape.txt");
            phone.Do("tap listView 0", "tap bJobManContinue");

            // old.png is gone because the pack named tiles/, leaving only the packed tile.
            Assert.Equal(new[] { "a.png" }, Directory.GetFiles(tiles).Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(phone.DaldaRix, "escape.txt")));
        }

        [Fact]
        public void FinishMarksQueuesAndSummarisesTheJobAndAFinishedJobCanBeReopened()
        {
            // The first line is the job card (empty class) and the second one recorded feature;
            // JOBSUM=Yes asks for a summary line on finish.
            using var phone = JobManager(new[] { "JOBSUM=Yes" }, MobileData + "J1/J1.JFL", "{_FOID:\"0\",_CLASS:\"\",Name:\"J1\"},\r\n{_FOID:\"1\",_CLASS:\"Tree\"},\r\n");
            phone.Do("tap listView 0", "tap bJobManFinish", "press Yes");

            Assert.True(File.Exists(JobFile(phone, "J1", ".FIN")));
            // Finishing queues a marker file in Outbox for the next sync to send.
            Assert.Equal("Post Me\n", File.ReadAllText(Path.Combine(phone.DaldaRix, "Outbox", "J1.MRK")));
            string[] lines = File.ReadAllLines(JobFile(phone, "J1", ".JFL"));
            Assert.StartsWith("FinishedTime:\"", lines[2]);
            // The summary counts the recorded feature, not the job card.
            Assert.Contains("_CLASS:\"JobSummary\"", lines[3]);
            Assert.EndsWith("Features:\"1\"},", lines[3]);
            // The now-finished job is hidden, leaving the list with no rows.
            Assert.Contains("listView ListView\n", phone.Screen.Replace("\r", ""));

            // With finished jobs shown, Finish on a finished job offers to reopen it instead.
            phone.Do("tap MenuJobManager", "choose Show all/ Hide finished", "tap listView 0", "tap bJobManFinish");
            Assert.Contains("[dialog] Do you want to make this job ongoing?", phone.Screen);
            phone.Do("press Yes", "back");
            // Reopening deletes the .FIN, and going back shows J1 as the current job.
            Assert.False(File.Exists(JobFile(phone, "J1", ".FIN")));
            Assert.Contains("txtCurrentJob TextView \"Job: J1\"", phone.Screen);
        }

        [Fact]
        public void FinishingAPonJobHandsItsPayloadToThePartnerApp()
        {
            using var phone = JobManager(new string[0], MobileData + "J1/J1.JFL", "{_FOID:\"1\",_CLASS:\"PONPipe\",PON:\"PON7\"},\r\n{_FOID:\"2\",_CLASS:\"Increment\",RunningSide:\"A|B\",IncrementNo:\"3\"},\r\n");
            string screen = phone.Do("tap listView 0", "tap bJobManFinish", "press Yes");
            // Finishing a job with a PONPipe feature starts the partner app with the job's data as
            // a JSON payload extra.
            Assert.Contains("Intent: android.intent.action.MAIN package co.uk.zaltevia.mywork.dev ZALTEVIA.MRPS.Payload={", screen);
            Assert.Contains("\"PON\":\"PON7\"", screen);
            // From RunningSide "A|B" only the part before the bar becomes Side, and IncrementNo is
            // sent as IncrementNumber.
            Assert.Contains("\"Side\":\"A\",\"Deleted\":\"false\",\"IncrementNumber\":\"3\"", screen);
        }

        [Fact]
        public void ButtonsNeedAJobAndTheCurrentJobIsSelectedWhenTheScreenOpens()
        {
            using var phone = JobManager(new string[0], MobileData + "J1/J1.JFL", "{},");
            // With no row selected Continue only shows this dialog.
            Assert.Contains("[dialog] No Job has been selected", phone.Do("tap bJobManContinue"));
            // After Continue makes J1 current, reopening Jobs preselects it, so Finish asks
            // straight away with no row tapped.
            phone.Do("press Okay", "tap listView 0", "tap bJobManContinue", "tap btnJobs", "tap bJobManFinish");
            Assert.Contains("[dialog] Do you want to finish this item?", phone.Screen);
        }

        /// <summary>"Site.FINAL" is ongoing: only a job's own &lt;job&gt;.FIN makes it finished.</summary>
        [Fact]
        public void ToolsShowFinishedJobsDeleteAJobAndDeleteAllFinished()
        {
            using var phone = JobManager(new string[0], MobileData + "J1/J1.JFL", "{},", MobileData + "Site.FINAL/Site.FINAL.JFL", "{},",
                MobileData + "Old/Old.JFL", "{},", MobileData + "Old/Old.FIN", "Finished");
            // This menu toggle brings finished jobs back into the list.
            phone.Do("tap MenuJobManager", "choose Show all/ Hide finished");
            Assert.Contains("Old: Finished", phone.Screen);

            // Row looks J1 up because finished and unfinished rows now share the list in folder
            // order.
            phone.Do("tap listView " + Row(phone, "J1"), "tap MenuJobManager", "choose Delete job", "press Yes");
            Assert.False(Directory.Exists(Path.Combine(phone.DaldaRix, "MobileData", "J1")));
            phone.Do("tap MenuJobManager", "choose Delete all finished", "press Yes");
            // Only folders with their own <job>.FIN go, so Site.FINAL stays.
            Assert.Equal(new[] { "Site.FINAL" }, Directory.GetDirectories(Path.Combine(phone.DaldaRix, "MobileData")).Select(Path.GetFileName));
            Assert.Contains("listView ListView [Site.FINAL: Ongoing", phone.Screen);
        }

        [Fact]
        public void ACsvInDownloadBecomesAJobWithAFeaturePerRow()
        {
            // The CSV header gives the columns FOID, x, y, z and CLASS; the job is named after the
            // file.
            using var phone = JobManager(new string[0], "Download/x.csv", "FOID,x,y,z,CLASS\nP1,450000,200000,5,Pipe\nP2,450010,200010,6,Valve\n");

            Assert.Contains("listView ListView [x: Ongoing", phone.Screen);
            // Each data row becomes one feature: FOID to _FOID, x y z to a POINT and CLASS to
            // _CLASS, in row order.
            Assert.Equal("{_FOID:\"P1\",_GEOM:\"POINT(450000 200000 5)\",_CLASS:\"Pipe\"},\r\n{_FOID:\"P2\",_GEOM:\"POINT(450010 200010 6)\",_CLASS:\"Valve\"},\r\n",
                File.ReadAllText(JobFile(phone, "x", ".JFL")));
        }

        /// <summary>The header-only CSV leaves an empty job file, whose row has no description.</summary>
        [Fact]
        public void ACsvWithOnlyAHeaderMakesAnEmptyJobAndTheScreenStillOpens()
        {
            using var phone = JobManager(new string[0], "Download/h.csv", "FOID,x,y,z,CLASS\n");
            // Tapping the row of the empty job must toast without failing.
            phone.Do("tap listView 0");

            Assert.DoesNotContain("FATAL", string.Join("\n", phone.Device.Printed));
            Assert.Contains("listView ListView [h: Ongoing  0 Days 1Kb]", phone.Screen);
        }
    }
}
