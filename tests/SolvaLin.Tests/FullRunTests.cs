/*
 * Runs one surveyor's full working day end to end through the Phone harness against a local SFTP
 * folder, and checks the job file on the phone and the files sent to the server. The test first
 * clears the server's send and form folders and writes two form definitions there, so sync has
 * known forms to hand down. It then drives the app in order: register, log in, sync, make a job,
 * record a feature, draw and edit on the map, finish the job and sync again. The finally block
 * takes the two form files off the server even when an assertion fails.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>A new surveyor's whole day from a fresh storage folder, against the local SFTP server.</summary>
    public class FullRunTests
    {
        /// <summary>
        /// Server-side root of the SFTP account: Forms holds what sync hands to the phone and
        /// MobileSends holds what the phone uploads.
        /// </summary>
        const string Server = "/srv/solvalin-sftp/K-Acme";
        /// <summary>
        /// A device command that feeds the phone one position fix, sent before each step that needs
        /// a location.
        /// </summary>
        const string Fix = "gps 52.658007834 1.716073973 108.05 3";

        [Fact]
        public void RegisterLoginRecordEditMapFinishAndSync()
        {
            // Emptying both folders first keeps files from earlier runs out of the synced forms
            // and out of the upload checks below.
            foreach (var dir in new[] { "MobileSends", "Forms" })
                foreach (var f in Directory.GetFiles(Path.Combine(Server, dir))) File.Delete(f);
            // Two forms: a point form with a text Name field and a linear form whose numeric
            // Length field defaults to "!LENGTH".
            File.WriteAllText(Path.Combine(Server, "Forms", "Tree.JSN"), "{FeatureType:\"Point\",FeatureStyling:\"Red,1\"},\r\n{FieldName:\"Name\",FieldType:\"Text\"},\r\n");
            File.WriteAllText(Path.Combine(Server, "Forms", "Wall.JSN"), "{FeatureType:\"Linear\",FeatureStyling:\"Blue,1\"},\r\n{FieldName:\"Length\",FieldType:\"Numeric\",Default:\"!LENGTH\"},\r\n");
            using var phone = new Phone();
            try
            {
                phone.Start();
                // The first start shows the registration screen; these taps fill it in and submit.
                phone.Do("tap companySpinner 2", "type txtCompName Acme", "type txtUsername bob", "type txtEmailTo bob@example.com", "tap cbTermsAndC", "tap btnLogin");
                // The next start of the app logs in.
                phone.Start();
                // The sync here brings the two server forms down before any feature is recorded,
                // and the job card's first field takes the job name.
                phone.Do("tap btnlogin", Fix, "tap btnSync", "tap btnJobs", "tap bJobManAddJob", "tap list 0", "type edtEditValue Site1", "tap btnEditOk",
                    "tap SaveFormButton", "tap bJobManContinue");
                Assert.Contains("Job: Site1", phone.Screen);

                phone.Do("tap btnRecord", "tap lstForms 0", "tap list 1", "type edtEditValue Oak", "tap btnEditOk", "tap SaveFormButton");
                // On the map, two taps at (300,900) and (700,900) lay the wall's two nodes before
                // OK and save.
                phone.Do("tap btnMap", Fix, "tap bCentreLocation", "tap bRecord", "tap lstForms 1", "tap list 0",
                    "touch mapView1 DOWN 300 900", "touch mapView1 UP 300 900", "touch mapView1 DOWN 700 900", "touch mapView1 UP 700 900", "tap btnOK", "tap SaveFormButton");
                // A tap at the map centre selects the tree there, and the pen edits its Name from
                // "Oak" to "Old oak".
                phone.Do("touch mapView1 DOWN 540 960", "touch mapView1 UP 540 960", "tap bPen", "tap list 1", "type edtEditValue Old oak", "tap btnEditOk", "tap SaveFormButton");
                string shot = Path.Combine(phone.Storage, "map.png");
                phone.Do("shot mapView1 '" + shot + "'");
                Assert.Equal(255, Android.Graphics.BitmapFactory.DecodeFile(shot).GetPixel(540, 960 - 60).B); // the wall, 7.5 m north of the fix

                string jfl = Path.Combine(phone.DaldaRix, "MobileData", "Site1", "Site1.JFL");
                // Each non-blank line of the job file is reduced to "class:name", so the job card
                // shows an empty class and the wall an empty name.
                var classes = File.ReadAllLines(jfl).Where(l => l.Trim() != "").Select(l => SelteTia.SelteTia.ExtractJSONfield("_CLASS", l) + ":" + SelteTia.SelteTia.ExtractJSONfield("Name", l));
                // The tree, recorded before the wall, is now last, so saving the edit writes the
                // feature again at the end of the file.
                Assert.Equal(new[] { ":Site1", "Wall:", "Tree:Old oak" }, classes);

                // Finishing needs the map and Jobs screens left first; the second sync then
                // uploads the finished job.
                phone.Do("tap bCancel", "tap btnJobs", "tap bJobManFinish", "press Yes", "back", "tap btnSync");
                Assert.Contains("Toast: Sent 1 jobs", phone.Screen);
                Assert.Equal("Post Me", File.ReadAllText(Path.Combine(Server, "MobileSends", "Site1.MRK")).Trim());
                // The uploaded job file must match the phone's copy byte for byte.
                Assert.Equal(File.ReadAllText(jfl), File.ReadAllText(Path.Combine(Server, "MobileSends", "Site1.JFL")));
                Assert.DoesNotContain(phone.Device.Printed, l => l.StartsWith("FATAL"));
            }
            finally
            {
                // Only the form files are removed; MobileSends is left as the run made it.
                foreach (var f in new[] { "Tree.JSN", "Wall.JSN" }) File.Delete(Path.Combine(Server, "Forms", f));
            }
        }
    }
}
