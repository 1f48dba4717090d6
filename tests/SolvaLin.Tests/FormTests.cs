/*
 * Tests the form screen as a surveyor reaches it. Home writes a config, job J1 and a Tree form
 * with one field of each kind, then logs in and feeds one GPS fix. Each test then records, edits
 * or configures by taps and checks the job file J1.JFL, the files written beside it and the
 * current screen. Record taps a form in the list by its text, and Lines reads the job file one
 * record per line. Tests that open the laser link or the upload folder clear that shared state
 * themselves.
 */
using System;
using System.IO;
using System.Linq;
using SolvaLin.Droid.Class;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>The form screen (DataEntryController), reached as a surveyor reaches it from the home screen.</summary>
    public class FormTests
    {
        /// <summary>
        /// The last figure of a gps command is the accuracy in metres, as the "Current accuracy:
        /// 3.00m" test shows. Point is the geometry a record takes from this fix under UKOSTN.
        /// </summary>
        const string Fix = "gps 52.658007834 1.716073973 108.05 3";
        const string Point = "POINT(651411.219 313180.598 63.361)";

        /// <summary>
        /// The test's own config entries come first. setUp runs after the job and the Tree form
        /// exist but before start-up, so it can add forms or overwrite the job file.
        /// </summary>
        static Phone Home(string[] config, Action<Phone> setUp = null, string paired = null)
        {
            var phone = new Phone(paired, config.Concat(new[] { "COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN", "CURRENTJOB=J1" }).ToArray());
            phone.Job("J1");
            // Height's default draws its range from the Min and Max fields, so a later test is
            // refused outside 1..30.
            phone.Form("Tree", "{FeatureType:\"Point\",FeatureStyling:\"Red,1\"}", "{FieldName:\"Name\",FieldType:\"Text\",Mandatory:\"true\"}",
                "{FieldName:\"Height\",FieldType:\"Numeric\",Default:\"!RANGE+Min+Max\"}", "{FieldName:\"Min\",FieldType:\"Numeric\",Default:\"1\"}",
                "{FieldName:\"Max\",FieldType:\"Numeric\",Default:\"30\"}", "{FieldName:\"Type\",FieldType:\"List\",ListEntries:\"Oak[Green],Ash[Blue]\"}",
                "{FieldName:\"Surveyed\",FieldType:\"Date/Time\"}", "{FieldName:\"Photo\",FieldType:\"Photo\"}", "{FieldName:\"Sketch\",FieldType:\"Sketch\"}",
                "{FieldName:\"Barcode\",FieldType:\"Text\"}");
            setUp?.Invoke(phone);
            phone.Start();
            // Logging in and giving one fix before returning means each form opens with a position
            // already known.
            phone.Do("tap btnlogin", Fix);
            return phone;
        }

        static string Record(Phone phone, string form)
        {
            // When no form list is on screen, this throws the whole screen text, so a failing test
            // shows where it stopped.
            var list = (Android.Widget.ListView)phone.Device.FindView("lstForms") ?? throw new Exception(phone.Screen);
            // First throws if no list entry has the form's text.
            int i = Enumerable.Range(0, list.Count).First(n => list.GetItemAtPosition(n).ToString() == form);
            return phone.Do("tap lstForms " + i);
        }

        /// <summary>
        /// Blank lines are dropped because each record in the job file is followed by a line break.
        /// </summary>
        static string[] Lines(Phone phone) => File.ReadAllLines(Path.Combine(phone.DaldaRix, "MobileData", "J1", "J1.JFL")).Where(l => l.Trim() != "").ToArray();

        [Fact]
        public void APointFeatureIsRecordedWithEveryKindOfField()
        {
            using var phone = Home(new string[0]);
            phone.Do("tap btnRecord");
            // _GEOM is list entry 0, so Name is 1, Height 2, Type 5, Surveyed 6, Photo 7, Sketch 8
            // and Barcode 9.
            Assert.Contains("list ExpandableListView [_GEOM " + Point + " | Name | Height 0 | Min 1 | Max 30 | Type | Surveyed | Photo | Sketch | Barcode]", Record(phone, "Tree"));
            phone.Do("tap list 1", "type edtEditValue Old oak", "tap btnEditOk",
                "tap list 2", "type edtEditValue 31", "tap btnEditOk");
            Assert.Contains("The value must be between 1 and 30", phone.Screen);
            // Tapping Photo (list 7) takes the photo at once. For Barcode (list 9), the device's
            // "scan" command shows ABC-123 to the camera scanner.
            phone.Do("press Okay", "type edtEditValue 12.5", "tap btnEditOk",
                "tap list 5", "tap lstEntries 0",
                "tap list 6", "type dialog 2026-03-05", "press OK",
                "tap list 7",
                "tap list 8", "touch imgSketch DOWN 10 10", "touch imgSketch MOVE 90 90", "tap btnSketchSave",
                "tap list 9", "scan ABC-123", "tap SaveFormButton");

            // _FOID and _EDITTED are made by the app, so they are read back and spliced into the
            // expected line. _STYLE becomes Green,1, taken from the chosen entry Oak[Green] in
            // place of the form's Red.
            string line = Assert.Single(Lines(phone));
            string foid = SelteTia.SelteTia.ExtractJSONfield("_FOID", line);
            Assert.Equal("{_FOID:\"" + foid + "\",_CLASS:\"Tree\",_STYLE:\"Green,1\",_GEOM:\"" + Point + "\",_EDITTED:\"" + SelteTia.SelteTia.ExtractJSONfield("_EDITTED", line)
                + "\",Name:\"Old oak\",Height:\"12.5\",Min:\"1\",Max:\"30\",Type:\"Oak\",Surveyed:\"05/03/2026\",Photo:\"Tree-" + foid + "-Photo.jpg\",Sketch:\"Tree-" + foid + "-Sketch.jpg\",Barcode:\"ABC-123\"},", line);
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "MobileData", "J1", "Tree-" + foid + "-Photo.jpg")));
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "MobileData", "J1", "Tree-" + foid + "-Sketch.jpg")));
            // Saving a point from the home screen returns there.
            Assert.Equal("MainController", phone.Activity);
        }

        [Fact]
        public void ALineIsRecordedFromTheMapWithItsLengthAndArea()
        {
            using var phone = Home(new string[0], p => p.Form("Wall", "{FeatureType:\"Linear\",FeatureStyling:\"Blue,1\"}",
                "{FieldName:\"Length\",FieldType:\"Numeric\",Default:\"!LENGTH\"}", "{FieldName:\"Area\",FieldType:\"Numeric\",Default:\"!AREA\"}"));
            phone.Do("tap btnMap", Fix, "tap bCentreLocation", "tap bRecord");
            Assert.Contains("_GEOM Tap to record feature", Record(phone, "Wall"));
            // The map is at 0.125 m a pixel around the fix: three taps 50 m apart.
            phone.Do("tap list 0", "touch mapView1 DOWN 300 900", "touch mapView1 UP 300 900", "touch mapView1 DOWN 700 900", "touch mapView1 UP 700 900",
                "touch mapView1 DOWN 700 500", "touch mapView1 UP 700 500", "tap btnOK");
            Assert.Contains("_GEOM Nodes: 3 | Length 100.000 | Area 1250.000", phone.Screen);
            phone.Do("tap SaveFormButton");
            string line = Assert.Single(Lines(phone));
            Assert.Equal("LINESTRING(651381.219 313188.098 0.000,651431.219 313188.098 0.000,651431.219 313238.098 0.000)", SelteTia.SelteTia.ExtractJSONfield("_GEOM", line));
            // A feature recorded from the map returns to the map.
            Assert.Equal("MapControllerV2", phone.Activity);
        }

        [Fact]
        public void AnEmptyMandatoryFieldStopsTheSave()
        {
            using var phone = Home(new string[0]);
            phone.Do("tap btnRecord");
            Record(phone, "Tree");
            // The save is refused with a dialog naming the empty field, and nothing is written to
            // the job file.
            Assert.Contains("[dialog] Manditory Fields Not Set: Name", phone.Do("tap SaveFormButton"));
            Assert.Equal("DataEntryController", phone.Activity);
            Assert.Empty(Lines(phone));
        }

        [Fact]
        public void APenEditFromTheMapReplacesTheFeaturesLineAndPasteFillsTheNextOne()
        {
            // A line before it holds characters of more than one byte.
            const string Bench = "{_FOID:\"B1\",_CLASS:\"Bench\",_STYLE:\"Red,1\",_GEOM:\"POINT(651300 313100 0)\",Note:\"45° for £20\"},";
            // The Bench record is put before the Tree's, so the edit below must replace the Tree's
            // line and leave the Bench line exactly as it was.
            using var phone = Home(new string[0], p => File.WriteAllText(p.Job("J1"), Bench + "\r\n"
                + "{_FOID:\"T1\",_CLASS:\"Tree\",_STYLE:\"Red,1\",_GEOM:\"" + Point + "\",Name:\"Ash\",Height:\"3\",Min:\"1\",Max:\"30\",Type:\"Ash\"},\r\n"));
            // A touch at (540,960), the centre after bCentreLocation, lands on the Tree's point,
            // which is the fix. bPen then opens its form filled in.
            phone.Do("tap btnMap", Fix, "tap bCentreLocation", "touch mapView1 DOWN 540 960", "touch mapView1 UP 540 960", "tap bPen");
            Assert.Contains("| Name Ash | Height 3 |", phone.Screen);
            phone.Do("tap list 1", "type edtEditValue Old ash", "tap btnEditOk", "tap SaveFormButton");
            Assert.Equal(2, Lines(phone).Length);
            Assert.Equal(Bench, Lines(phone)[0].Trim());
            string line = Lines(phone)[1];
            // The edit keeps the record's _FOID and its untouched Height, and only Name changes.
            Assert.Equal(("T1", "Old ash", "3"), (SelteTia.SelteTia.ExtractJSONfield("_FOID", line), SelteTia.SelteTia.ExtractJSONfield("Name", line), SelteTia.SelteTia.ExtractJSONfield("Height", line)));

            phone.Do("tap bCancel", "tap btnRecord");
            Record(phone, "Tree");
            // Paste, confirmed with Ok, fills the new Tree form from the record saved just before.
            Assert.Contains("| Name Old ash | Height 3 |", phone.Do("tap PasteFormButton", "press Ok"));
        }

        [Fact]
        public void ThePositionIsAveragedOverFixes()
        {
            // CAPTURECOUNT=2 averages two fixes. The form shows the progress as "0 / 2" until they
            // arrive.
            using var phone = Home(new[] { "CAPTURECOUNT=2", "CAPTURETOL=5" });
            phone.Do("tap btnRecord");
            Assert.Contains("0 / 2", Record(phone, "Tree"));
            phone.Do(Fix, "gps 52.658027834 1.716093973 108.05 3");
            // The second fix lies 0.00002 degrees further north and east. The average is halfway
            // between the two, 0.619 east and 1.147 north of Point.
            Assert.Contains("_GEOM POINT(651411.838 313181.745 63.361)", phone.Screen);
        }

        /// <summary>A fix some 10 m north, or east, of the first is movement, though the receiver drifted along one axis only.</summary>
        [Theory]
        [InlineData("gps 52.658097834 1.716073973 108.05 3")]
        [InlineData("gps 52.658007834 1.716223973 108.05 3")]
        public void AveragingStartsAgainWhenTheReceiverMovesAlongOneAxis(string drifted)
        {
            using var phone = Home(new[] { "CAPTURECOUNT=2", "CAPTURETOL=5" });
            phone.Do("tap btnRecord");
            Record(phone, "Tree");
            // Each drifted fix moves about 10 m along a single axis, past CAPTURETOL 5, so the
            // spread reads "Moved" and no averaged point is set.
            Assert.Contains("Current accuracy: 3.00m / Current Spread: Moved\"", phone.Do(Fix, drifted));
            Assert.DoesNotContain("_GEOM POINT", phone.Screen);
        }

        [Fact]
        public void SettingsAreSavedToTheConfigAndTheGpsRestarts()
        {
            using var phone = Home(new string[0]);
            // List entry 0 of the settings form is the projection, and entry 1 selects ITM. "press
            // Yes" answers the save's question.
            phone.Do("tap btnSettings", "tap list 0", "tap lstEntries 1", "tap SaveFormButton", "press Yes");
            Assert.Equal("MainController", phone.Activity);
            Assert.Equal("ITM", phone.Config("PROJECTION"));
            // After the restart a fix is shown in the new projection, with an easting that starts
            // 715.
            Assert.Contains("E 715", phone.Do("gps 53.35 -6.26 100 3"));
        }

        [Fact]
        public void AListsOtherEntryTakesATypedValue()
        {
            using var phone = Home(new string[0], p => p.Form("Hedge", "{FeatureType:\"Point\"}", "{FieldName:\"Species\",FieldType:\"List\",ListEntries:\"Oak,<Other>\"}"));
            phone.Do("tap btnRecord");
            Record(phone, "Hedge");
            // Choosing <Other> opens the text editor, and the typed Hornbeam is saved in place of
            // <Other>.
            phone.Do("tap list 1", "tap lstEntries 1", "type edtEditValue Hornbeam", "tap btnEditOk", "tap SaveFormButton");
            Assert.EndsWith(",Species:\"Hornbeam\"},", Lines(phone).Single());
        }

        [Fact]
        public void ADefectFormChainsFromItsParentAndReturnsToIt()
        {
            using var phone = Home(new string[0], p =>
            {
                // The "Complete Crack x" entry names the Crack form, which opens on the parent's
                // geometry when that entry is chosen.
                p.Form("Bridge", "{FeatureType:\"Point\"}", "{FieldName:\"Name\",FieldType:\"Text\"}", "{FieldName:\"Defects\",FieldType:\"List\",ListEntries:\"Complete Crack x,None\"}");
                p.Form("Crack", "{FeatureType:\"Point\"}", "{FieldName:\"Width\",FieldType:\"Numeric\"}");
            });
            phone.Do("tap btnRecord");
            Record(phone, "Bridge");
            phone.Do("tap list 1", "type edtEditValue B1", "tap btnEditOk", "tap list 2", "tap lstEntries 0");
            Assert.Contains("[_GEOM " + Point + " | Width]", phone.Screen);
            phone.Do("tap list 1", "type edtEditValue 3", "tap btnEditOk", "tap SaveFormButton");
            Assert.Contains("| Name B1 | Defects", phone.Screen);
            // Only the Crack form is saved by tap, yet the job file holds both records, Bridge
            // first.
            Assert.Equal(new[] { "Bridge", "Crack" }, Lines(phone).Select(l => SelteTia.SelteTia.ExtractJSONfield("_CLASS", l)));
        }

        [Fact]
        public void LaserShotsFillTheOpeningsFields()
        {
            // MISCPORT=Laser with a paired "Laser 200X" opens the laser link. Each Opening field
            // takes a laser value as its default.
            using var phone = Home(new[] { "MISCPORT=Laser" }, p => p.Form("Opening", "{FeatureType:\"Point\"}", "{FieldName:\"W\",Default:\"!WIDTH\"}",
                "{FieldName:\"H\",Default:\"!HEIGHT\"}", "{FieldName:\"Hd\",Default:\"!LASERHD\"}", "{FieldName:\"Htb\",Default:\"!HTB\"}"), "Laser 200X");
            try
            {
                phone.Do("tap btnRecord");
                Record(phone, "Opening");
                // The three shots of BluetoothTests: width 5.359, height and HTB 11.763 at 10 m.
                phone.Do("serial $PLTIT,HV,10.00,M,5.0,D,0.0,D,10.00,M*hh", "serial $PLTIT,HV,10.00,M,350.0,D,45.0,D,14.14,M*hh",
                    "serial $PLTIT,HV,5.00,M,20.0,D,-10.0,D,5.08,M*hh");
                // The form shows the laser values rounded to two decimals.
                Assert.Contains("| W 5.36 | H 11.76 | Hd 10.00 | Htb 11.76]", phone.Screen);
            }
            finally
            {
                // The link and the last shot live in the app's statics and would carry over to the
                // next test, so they are ended here as BluetoothTests.Dispose ends them.
                Bluetooth_Connector.CloseConnection();
                Bluetooth_Connector.ClearLaserData();
            }
        }

        [Fact]
        public void ClearCacheSendsTheQueuedMessagesToTheServer()
        {
            const string Cache = "/srv/solvalin-sftp/K-Acme/cache/bob";
            // The server's cache folder is emptied first, so the checks below see only files from
            // this run.
            if (Directory.Exists(Cache)) Directory.Delete(Cache, true);
            using var phone = Home(new string[0]);
            // A settings form from the office, put in place after start-up has installed the bundled one.
            phone.Form("settingsa", "{FieldName:\"CLEARCACHE\",FieldType:\"List\",ListEntries:\"Clear and queue messages,Send to FTP\"}");
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Cache", "A1.MSG"), "message");
            // Entry 1 is "Send to FTP". The reply must not be "No files to clear", because A1.MSG
            // was queued.
            Assert.DoesNotContain("No files to clear", phone.Do("tap btnSettings", "tap list 0", "tap lstEntries 1"));
            // The upload runs on after the form is back.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Cache, "K-Config.txt")); i++) { System.Threading.Thread.Sleep(100); phone.Device.Settle(); }
            Assert.Equal("message", File.ReadAllText(Path.Combine(Cache, "A1.MSG")));
            // The config file is uploaded along with the queued message.
            Assert.True(File.Exists(Path.Combine(Cache, "K-Config.txt")));
        }
    }
}
