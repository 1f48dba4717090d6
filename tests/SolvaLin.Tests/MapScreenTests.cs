/*
 * Drives the map screen end to end on a simulated phone and checks its output through pixel
 * colours, shared preferences, the job file and printed activity results. Home builds the shared
 * starting state: the map layers, the six-record job J1, two forms, a login and J1 as current job.
 * Each test then sends text commands through Do, which splits a joined string such as the one Tap
 * builds into single commands. With the GPS position from Fix at the centre (540,960) and 0.125 m
 * a pixel, a screen point (x,y) is E 504.999+(x-540)*0.125, N 494.999-(y-960)*0.125.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Xunit;
using Path = System.IO.Path;

namespace SolvaLin.Tests
{
    /// <summary>
    /// The map screen on the layers of <see cref="MapLibraryTests.MapPhone"/> and a job J1. The fix below is
    /// E 504.999 N 494.999; the map first shows it at the centre (540,960) of its 1080x1920 view, 0.125 m a pixel.
    /// </summary>
    public class MapScreenTests
    {
        /// <summary>
        /// The command the device turns into a GPS position; the expected grid values in the
        /// assertions all start from it.
        /// </summary>
        const string Fix = "gps 49.771574009311074 -7.550687938672146 0 3";
        /// <summary>
        /// One record a line, each ending in a comma and CRLF; L1, C1 and D1 share AssetID K-001,
        /// which the table test reads back as one row.
        /// </summary>
        const string Job = "{_FOID:\"P1\",_CLASS:\"Tree\",_STYLE:\"Red,2\",_GEOM:\"POINT(490 510 0)\",Name:\"Oak\"},\r\n"
            + "{_FOID:\"L1\",_CLASS:\"Kerb\",_STYLE:\"Blue,1\",_GEOM:\"LINESTRING(490 480 0,510 480 0,530 480 0)\",AssetID:\"K-001\",XSP:\"L1\",Material:\"Granite\"},\r\n"
            + "{_FOID:\"L2\",_CLASS:\"Kerb\",_STYLE:\"Blue,1\",_GEOM:\"LINESTRING(545 480 0,560 480 0)\"},\r\n"
            + "{_FOID:\"G1\",_CLASS:\"Gully\",_STYLE:\"Green,2\",_GEOM:\"POINT(520 500 0)\",Prefix:\"G\"},\r\n"
            + "{_FOID:\"C1\",_CLASS:\"Kerb_Condition\",_STYLE:\"Gray,1\",_GEOM:\"LINESTRING(495 470 0,525 470 0)\",AssetID:\"K-001\",CONDITION_SCORE:\"3\"},\r\n"
            + "{_FOID:\"D1\",_CLASS:\"Kerb_Defect\",_STYLE:\"Gray,1\",_GEOM:\"LINESTRING(495 470 0,525 470 0)\",AssetID:\"K-001\",DEFECT_TYPE:\"Crack\"},\r\n";
        /// <summary>
        /// Screen points at 0.125 m a pixel: Tree is (490,510), Kerb is (512.499,479.999) on L1,
        /// Road is (504.999,519.999), and Tile is (537.499,539.999), where only the background
        /// layer draws.
        /// </summary>
        const string Tree = "420,840", Kerb = "600,1080", Road = "540,760", Tile = "800,600";

        /// <summary>Logged in, on the home screen, with J1 current and Tree and Gully forms.</summary>
        static Phone Home(params string[] config)
        {
            // Extra settings from a test come first, then the login, projection and maps settings
            // every test shares.
            var phone = MapLibraryTests.MapPhone(config.Concat(new[] { "COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN", "GOOGLEMAPS=Yes" }).ToArray());
            // The job file goes under MobileData/J1, whose folder may not exist on a fresh phone.
            Directory.CreateDirectory(Path.GetDirectoryName(JobFile(phone)));
            File.WriteAllText(JobFile(phone), Job);
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Forms", "Tree.JSN"), "{FieldName:\"Name\",FieldType:\"Text\",Preview:\"Name\"},\r\n");
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Forms", "Gully.JSN"), "{FieldName:\"Prefix\",FieldType:\"Text\"},\r\n");
            // Login comes before the preference write because that write goes through the current
            // activity's preferences.
            phone.Do("tap btnlogin");
            // Commit writes at once, so the map screen opened next finds J1 as the current job.
            phone.Device.Current.GetSharedPreferences("Job.preferences", 0).Edit().PutString("CurrentJob", "J1").Commit();
            return phone;
        }

        static string JobFile(Phone phone) => Path.Combine(phone.DaldaRix, "MobileData", "J1", "J1.JFL");

        static string At(Phone phone, string xy)
        {
            // Reads the pixel from the bitmap the map view holds now, so each call shows the
            // latest redraw.
            var bmp = ((ImageView)phone.Device.FindView("mapView1")).Bitmap;
            return MapLibraryTests.Rgb(bmp, int.Parse(xy.Split(',')[0]), int.Parse(xy.Split(',')[1]));
        }

        /// <summary>
        /// A DOWN and an UP at one point, joined by a newline that Do later splits into two
        /// commands.
        /// </summary>
        static string Tap(string xy) => "touch mapView1 DOWN " + xy.Replace(',', ' ') + "\ntouch mapView1 UP " + xy.Replace(',', ' ');

        /// <summary>
        /// Joining then splitting on newlines lets a Tap string stand among plain commands; the
        /// result is the screen after the last one.
        /// </summary>
        static string Do(Phone phone, params string[] commands) => phone.Do(string.Join("\n", commands).Split('\n'));

        /// <summary>
        /// Returns an empty string when the key is absent, so an assertion fails on the value
        /// instead of throwing.
        /// </summary>
        static string Pref(Phone phone, string key) => phone.Device.Current.GetSharedPreferences("Location.preferences", 0).GetString(key, "");

        [Fact]
        public void TheMapDrawsTheLayersTheJobAndTheFix()
        {
            using var phone = Home();
            // The shot command saves the map view to a PNG, which the next line checks was
            // written.
            phone.Do("tap btnMap", Fix, "shot mapView1 " + Path.Combine(phone.Storage, "map.png"));
            Assert.True(File.Exists(Path.Combine(phone.Storage, "map.png")));
            // Expected colours: the background tile, the road overlay and the tree in red, and L1
            // in blue.
            Assert.Equal(("0,0,200", "255,0,0", "255,0,0", "0,0,255"), (At(phone, Tile), At(phone, Road), At(phone, Tree), At(phone, Kerb)));
            // This point is 30 px above the centre, on the ring drawn around the GPS position.
            Assert.Equal("255,0,0", At(phone, "540,930")); // the fix's red ring

            // With no MapManager.txt (as for a projection that installs none) the job is still drawn.
            File.Delete(Path.Combine(phone.DaldaRix, "MapManager.txt"));
            // Zooming in and back redraws at the same scale; with MapManager.txt gone the tile is
            // blank but the tree is still red.
            phone.Do("tap m_bZoomIn", "tap m_bZoomOut");
            Assert.Equal(("255,255,255", "255,0,0"), (At(phone, Tile), At(phone, Tree)));
        }

        [Fact]
        public void WithNoJobYetTheMapDrawsAndZooms()
        {
            // Built without Home, so there is no job file and no current job.
            using var phone = MapLibraryTests.MapPhone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN");
            phone.Do("tap btnlogin", "tap btnMap", Fix, "tap m_bZoomIn");
            Assert.NotNull(((ImageView)phone.Device.FindView("mapView1")).Bitmap);
            // Any printed line starting FATAL would mean the screen crashed while drawing or
            // zooming.
            Assert.DoesNotContain(phone.Device.Printed, l => l.StartsWith("FATAL"));
        }

        [Fact]
        public void ZoomButtonsSliderDragAndCentreOnTheFix()
        {
            using var phone = Home();
            // Before any GPS position, centring on the location only opens a dialog.
            Assert.Contains("[dialog] Currently No GPS Fix", phone.Do("tap btnMap", "tap bCentreLocation"));
            phone.Do("press Ok", Fix, "tap m_bZoomIn");
            // One zoom in halves 0.125 to 0.0625 m a pixel; two zoom outs then double it twice to
            // 0.25.
            Assert.Equal("0.0625", Pref(phone, "PreviousZoom"));
            phone.Do("tap m_bZoomOut", "tap m_bZoomOut");
            Assert.Equal("0.25", Pref(phone, "PreviousZoom"));
            // the slider: a press on the indicator at the right edge, dragged up to the top band (level 1), zooms in four times
            Do(phone, "touch mapView1 DOWN 1013 960", "touch mapView1 MOVE 1013 320", "touch mapView1 UP 1013 320");
            Assert.Equal("0.0625", Pref(phone, "PreviousZoom"));
            // A 200 px drag right at 0.0625 m a pixel moves the centre 12.5 m west: 504.999
            // becomes 492.499.
            Do(phone, "touch mapView1 DOWN 540 960", "touch mapView1 MOVE 740 960", "touch mapView1 UP 740 960");
            // Pixel (940,1200) is then E 492.499+400*0.0625 = 517.499, N 494.999-240*0.0625 =
            // 479.999, on L1, so it is blue.
            Assert.Equal(("492.499", "494.999", "0,0,255"), (Pref(phone, "PreviousEasting"), Pref(phone, "PreviousNorthing"), At(phone, "940,1200")));
            phone.Do("tap bCentreLocation");
            // Centring on the GPS position puts E 504.999 back at x 540, so the same point of L1
            // is now at (740,1200).
            Assert.Equal(("504.999", "0,0,255"), (Pref(phone, "PreviousEasting"), At(phone, "740,1200")));
        }

        [Fact]
        public void ATapSelectsAndToastsThePreviewThenPenEditRecordAndCancelLeave()
        {
            using var phone = Home();
            // The toast shows the form's Preview field value (Name "Oak") before the class and
            // FOID.
            Assert.Contains("Toast: Oak Tree/P1", Do(phone, "tap btnMap", Fix, Tap(Tree)));
            // A selected feature is redrawn orange.
            Assert.Equal("255,165,0", At(phone, Tree));
            // Pen edit ends the map with the selected class and FOID and PenOrRecord 2; Record
            // below gives PenOrRecord 1 and an empty FormName.
            Assert.Contains("Result of MapControllerV2: Ok bPenEdit=True Class=Tree Foid=P1 PenOrRecord=2", phone.Do("tap bPen"));
            Assert.Equal("DataEntryController", phone.Activity);
            // Cancelling the form goes back to the map, whose Record asks the home screen for a form.
            Assert.Contains("Result of MapControllerV2: Ok FormName= bRecord=True PenOrRecord=1", phone.Do("tap CancelFormButton", "press Yes", "tap bRecord"));
            Assert.Equal("FormSelectionController", phone.Activity);
            // Cancel on a fresh map screen returns to the home screen.
            phone.Do("back", "tap btnMap", "tap bCancel");
            Assert.Equal("MainController", phone.Activity);
        }

        [Fact]
        public void OverlappingFeaturesSelectTheOneChosenPassingOverNodeRecords()
        {
            using var phone = Home();
            // A record whose class ends in Line_Node, placed exactly on the tree.
            const string Node = "{_FOID:\"N1\",_CLASS:\"Tree Line_Node\",_STYLE:\"Red,3\",_GEOM:\"POINT(490 510 0)\"},\r\n";
            // a node record under the tree is not offered, and the tree is selected
            File.WriteAllText(JobFile(phone), Node + Job);
            Assert.Contains("Toast: Oak Tree/P1", Do(phone, "tap btnMap", Fix, Tap(Tree)));
            // with a gully there too, the dialog lists the tree and the gully, and choosing the gully selects it
            File.WriteAllText(JobFile(phone), Node + Job + "{_FOID:\"G2\",_CLASS:\"Gully\",_STYLE:\"Green,2\",_GEOM:\"POINT(490 510 0)\",Prefix:\"X\"},\r\n");
            // The map is reopened so the rewritten job file is read again.
            Do(phone, "tap bCancel", "tap btnMap", Fix, Tap(Tree));
            // The last dialog shown is the choice between the features under the tap; the node
            // record makes no third item.
            Dialog dialog = ActivityThread.Shown().Last();
            Assert.Equal(2, dialog.Items.Length);
            // Item 1 is the gully, which the next toast confirms.
            ActivityThread.Guard(() => dialog.Choose(dialog.Items[1]));
            // An empty command returns the screen with the toast the choice raised.
            Assert.Contains("Toast: Gully/G2", phone.Do(""));
        }

        [Fact]
        public void ToolsActOnTheSelectedFeature()
        {
            using var phone = Home();
            // A tap on the road in background-select mode shows that overlay's attributes in a
            // dialog.
            Assert.Contains("[dialog] Overlay: Roads: Feature:1 / Name:High Street / Width:6", Do(phone, "tap btnMap", Fix, "tap bTools", "choose Select from background", Tap(Road)));
            phone.Do("press OK", "tap bTools", "choose Select from background");
            // The second background selection leaves the road's Name value in Cache/Name.TXT.
            Assert.Equal("High Street", File.ReadAllText(Path.Combine(phone.DaldaRix, "Cache", "Name.TXT")));

            // The tree is selected first, so Navigation and Delete below act on it.
            Do(phone, Tap(Tree), "tap bTools", "choose Navigation");
            Assert.Contains("Intent: android.intent.action.VIEW http://maps.google.com/maps?saddr=49.77157", phone.Do("press Google Maps"));
            Do(phone, "tap bTools", "choose Navigation", "press Navigational Arrow", Fix);
            Assert.Equal("255,80,0", At(phone, "250,264")); // the arrow panel at the top left

            // Deleting removes P1 from the job file and the tree's pixel shows the tile beneath.
            Do(phone, "tap bTools", "choose Delete feature", "press Ok");
            Assert.DoesNotContain("P1", File.ReadAllText(JobFile(phone)));
            Assert.Equal("0,0,200", At(phone, Tree));

            // (660,920) is (519.999,499.999), on G1; the duplicate goes to (700,600) =
            // (524.999,539.999) and its Prefix becomes DUP.
            Do(phone, Tap("660,920"), "tap bTools", "choose Duplicate record", Tap("700,600"), "press No");
            Assert.Contains("_CLASS:\"Gully\",_STYLE:\"Green,2\",_GEOM:\"POINT(524.999 539.999 0.000)\",Prefix:\"DUP\"}", File.ReadAllText(JobFile(phone)));
            Assert.Equal("0,255,0", At(phone, "700,600"));
        }

        [Fact]
        public void OverlaysFilterAndJobExtentsChangeWhatIsDrawn()
        {
            using var phone = Home();
            // Level 5 set on overlay 0 is saved, then a zoom in and out redraws with it, and the
            // road no longer shows.
            Do(phone, "tap btnMap", Fix, "tap bTools", "choose Map overlays", "tap lstOverlays 0", "choose Level 5", "press Okay", "tap btnOverlaysSave", "tap m_bZoomIn", "tap m_bZoomOut");
            Assert.Equal("0,0,200", At(phone, Road));

            // Filtering on Tree leaves the tree drawn and the kerb replaced by the tile colour.
            Do(phone, "tap bTools", "choose Filter", "choose Tree");
            Assert.Equal(("255,0,0", "0,0,200"), (At(phone, Tree), At(phone, Kerb)));

            Do(phone, "tap bTools", "choose Zoom job extents"); // first nodes (490..545, 470..510): 0.5 m a pixel, centred on (517.5, 490)
            // At 0.5 m a pixel, (485,920) is E 517.5-55*0.5 = 490, N 490+40*0.5 = 510, the tree.
            Assert.Equal("255,0,0", At(phone, "485,920"));
        }

        [Fact]
        public void ZoomToAVectorLayerTakesItsExtentsFromTheFolderBelow()
        {
            using var phone = Home();
            // Roads keeps its .GRP in Roads/Roads: the map moves to its centre (500, 500) at 4 m a pixel, where the tile's corner is empty.
            Do(phone, "tap btnMap", Fix, "tap bTools", "choose Map overlays", "tap lstOverlays 0", "press 'Zoom to layer'");
            // At 4 m a pixel from (500,500), the Tile pixel lands near (1540,1940), outside the
            // tile, so it is white.
            Assert.Equal("255,255,255", At(phone, Tile));
        }

        [Fact]
        public void PointCaptureReturnsTheTappedOrTheGpsPosition()
        {
            using var phone = Home();
            // MapType=1 is point capture: the tap at (700,600) is returned as East, North and a
            // POINT with level 0.
            Assert.Contains("Result of MapControllerV2: Ok East=524.999 North=539.999 ReturnedGEOM=POINT(524.999 539.999 0.000)",
                Do(phone, "start MapControllerV2 MapType=1", Fix, Tap("700,600"), "tap btnOK"));
            // Entering the GPS position returns it with the level the device gives for Fix.
            Assert.Contains("ReturnedGEOM=POINT(504.999 494.999 -51.762)", Do(phone, "start MapControllerV2 MapType=1", Fix, "tap bEnterPos", "tap btnOK"));
        }

        [Fact]
        public void LineAndPolygonCaptureTakeTapsGpsNodesAndAutoRecord()
        {
            using var phone = Home();
            // Taps give (474.999,452.499), (499.999,452.499) and (524.999,452.499); the last is
            // removed, then the GPS position is added.
            string screen = Do(phone, "start MapControllerV2 MapType=2", Fix, Tap("300,1300"), Tap("500,1300"), Tap("700,1300"), "tap bRemLastPoint", "tap bEnterPos", Fix, "tap btnOK");
            Assert.Contains("ReturnedGEOM=LINESTRING(474.999 452.499 0.000,499.999 452.499 0.000,504.999 494.999 -51.762) IsSegmentation=False Suspended=False", screen);

            // MapType=3 is polygon capture: auto record takes the two positions before the pause,
            // not the one after.
            screen = Do(phone, "start MapControllerV2 MapType=3", "tap bLineTools", "choose Auto record: start", Fix, "gps 49.7716740 -7.5506879 0 3",
                "tap bLineTools", "choose Auto record: pause", "gps 49.7716740 -7.5504879 0 3", "tap btnOK");
            Assert.Contains("ReturnedGEOM=POLYGON(504.999 494.999 -51.762,505.826 506.107 -51.762) ", screen);
        }

        [Fact]
        public void AnAddedGpsNodeLeavesTheAutoRecordDistanceAndNodeRecordsKeepTheirClass()
        {
            // AUTORECDIST sets the auto record distance in metres and RECORDNODES keeps a node
            // record for each point.
            using var phone = Home("AUTORECDIST=5", "RECORDNODES=Yes");
            // one fix added by hand, then auto record: the first fix is taken, the next, 1 m on, is not
            string screen = Do(phone, "start MapControllerV2 MapType=2 FeatureName=Kerb FOID=K9", Fix, "tap bLineTools", "choose Add GPS node", Fix,
                "tap bLineTools", "choose Auto record: start", "gps 49.7716740 -7.5506879 0 3", "gps 49.7716830 -7.5506879 0 3", "tap btnOK");
            Assert.Contains("ReturnedGEOM=LINESTRING(504.999 494.999 -51.762,505.826 506.107 -51.762) ", screen);
            string nodes = phone.Device.Current.GetSharedPreferences("NodeList.preferences", 0).GetString("Node", "");
            // Two node records, each with the line's class followed by Line_Node.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(nodes, "_CLASS:\"Kerb Line_Node\"").Count);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ATapWhileTheJobIsLoadingIsPassedOver(int mapType)
        {
            using var phone = Home();
            // The map screen is started directly with the MapType extra, skipping the command
            // wrapper used elsewhere.
            ActivityThread.Guard(() => phone.Device.Current.StartActivity(new Intent(phone.Device.Current, typeof(SolvaLin.Droid.MapControllerV2)).PutExtra("MapType", mapType)));
            // the tap lands after the screen opens and before the job, read in the background, is drawn
            ActivityThread.Post(() => phone.Device.FindView("mapView1").DispatchTouch(new MotionEvent(MotionEventActions.Down, 300, 1300)));
            ActivityThread.Post(() => phone.Device.FindView("mapView1").DispatchTouch(new MotionEvent(MotionEventActions.Up, 300, 1300)));
            // Only this later tap, at (474.999,452.499), should reach the returned geometry.
            string screen = Do(phone, Fix, Tap("300,1300"), "tap btnOK");
            Assert.DoesNotContain(phone.Device.Printed, l => l.StartsWith("FATAL"));
            Assert.Contains(mapType == 1 ? "ReturnedGEOM=POINT(474.999 452.499 0.000)" : "ReturnedGEOM=LINESTRING(474.999 452.499 0.000) ", screen);
        }

        [Theory]
        [InlineData("start MapControllerV2 MapType=2 FeatureName=Kerb FOID=L1 'ExistingGEOM=LINESTRING(490 480 0,510 480 0,530 480 0)'", "tap bLineTools", "choose Clear GPS nodes")]
        [InlineData("start MapControllerV2 MapType=2 FeatureName=Kerb FOID=K9", "touch mapView1 DOWN 300 1300", "touch mapView1 UP 300 1300")]
        public void ACombineThatCannotBeMadeKeepsBothFeatures(params string[] edit)
        {
            using var phone = Home();
            // the line's nodes cleared, or a new line not yet saved, combined with L2
            Do(phone, edit.Concat(new[] { Fix, "tap bLinTools", "choose Combine feature", Tap("860,1080") }).ToArray());
            // The screen stays on the map and the job file still equals Job byte for byte.
            Assert.Equal(("MapControllerV2", Job), (phone.Activity, File.ReadAllText(JobFile(phone))));
        }

        [Fact]
        public void LinearFeatureToolsSuspendTrimSplitAndCombine()
        {
            using var phone = Home();
            string edit = "start MapControllerV2 MapType=2 FeatureName=Kerb FOID=L1 'ExistingGEOM=LINESTRING(490 480 0,510 480 0,530 480 0)'";
            // Suspending ends the map with Suspended=True and writes the line's FOID to
            // Temp/<class>.SUS.
            Assert.Contains("Suspended=True", Do(phone, edit, "tap bLinTools", "choose Suspend linear feature"));
            Assert.Equal("L1", File.ReadAllText(Path.Combine(phone.DaldaRix, "Temp", "Kerb.SUS")));

            // two taps away from the nodes cut the line between them, 10 m either side of the fix's easting
            Do(phone, edit, Fix, "tap bLinTools", "choose Trim feature", Tap("500,1080"), Tap("660,1080"));
            // Confirm returns the part of L1 between the taps, keeping the middle node at 510.
            Assert.Contains("ReturnedGEOM=LINESTRING(499.999 480.000 0.000,510.000 480.000 0.000,519.999 480.000 0.000) IsSegmentation=False Suspended=False Trimming=True", phone.Do("press Confirm"));

            Do(phone, edit, Fix, "tap bLinTools", "choose Combine feature", Tap("860,1080")); // L2's first node
            // The combined line is L1's three nodes followed by L2's two, written with three
            // decimals.
            Assert.Contains("_CLASS:\"Kerb\",_STYLE:\"Blue,1\",_GEOM:\"LINESTRING(490.000 480.000 0.000,510.000 480.000 0.000,530.000 480.000 0.000,545.000 480.000 0.000,560.000 480.000 0.000)\"", File.ReadAllText(JobFile(phone)));

            // The job is reset so the split starts from the original L1.
            File.WriteAllText(JobFile(phone), Job);
            // (580,1080) is E 509.999, snapped to L1's node at 510.
            Do(phone, edit, Fix, "tap bLinTools", "choose Split feature", Tap("580,1080")); // the middle node
            string job = File.ReadAllText(JobFile(phone));
            // L1 is replaced by two lines that both contain the node at 510.
            Assert.DoesNotContain("_FOID:\"L1\"", job);
            Assert.Contains("_GEOM:\"LINESTRING(490.000 480.000 0.000,510.000 480.000 0.000)\"", job);
            Assert.Contains("_GEOM:\"LINESTRING(510.000 480.000 0.000,510.000 480.000 0.000,530.000 480.000 0.000)\"", job);
        }

        [Fact]
        public void TheTableShowsNearbyAssetsAndItsButtonsFilterTheMap()
        {
            using var phone = Home("TABVIEW=Yes");
            Do(phone, "tap btnMap", Fix, "tap bTabular");
            // the table is filled once its fragment, committed on a worker thread, is in
            Assert.True(SpinWait.SpinUntil(() => { phone.Device.Settle(); return phone.Do("").Contains("llTabularWrapper LinearLayout [Kerb L1 Granite 3 Crack]"); }, 10000));
            Assert.DoesNotContain("FATAL", phone.Do("tap llTabularWrapper 0"));
            Do(phone, "tap btnIsolate", "choose Kerb Assets", "press Okay");
            // Isolating Kerb writes Kerb to the filter file; the kerb stays blue and the tree
            // shows the tile colour.
            Assert.Equal(("Kerb", "0,0,255", "0,0,200"), (File.ReadAllText(SelteTia.SelteTia.GetFilterFile()).Trim(), At(phone, Kerb), At(phone, Tree)));
            phone.Do("tap btnDisplayAll");
            // Display all writes All to the filter file and the tree is drawn again.
            Assert.Equal(("All", "255,0,0"), (File.ReadAllText(SelteTia.SelteTia.GetFilterFile()).Trim(), At(phone, Tree)));
            // Okay with no type picked leaves the filter as it was
            Do(phone, "tap btnIsolate", "press Okay");
            // The filter file still reads All after an empty selection.
            Assert.Equal(("All", "255,0,0"), (File.ReadAllText(SelteTia.SelteTia.GetFilterFile()).Trim(), At(phone, Tree)));
            Do(phone, "tap btnDisplayFiltered", "choose Tree");
            // A filtered display of Tree draws the tree and hides the kerb.
            Assert.Equal(("255,0,0", "0,0,200"), (At(phone, Tree), At(phone, Kerb)));
        }

        /// <summary>Needs the SFTP server (.ci/sftp-server); its account's root gets an `OS Data` tree for the test.</summary>
        [Fact]
        public void SyncMapsFetchesTheTilesNearTheCentreAndDrawsThem()
        {
            // The folder the SFTP server offers, named after the company setting; it is deleted in
            // the finally block.
            string server = "/srv/solvalin-sftp/K-Acme/OS Data";
            using var phone = Home();
            Directory.CreateDirectory(Path.Combine(server, "Sat", "WMS0"));
            try
            {
                // A plain green 10x10 tile lets one pixel show whether it was downloaded and
                // drawn.
                var tile = Bitmap.CreateBitmap(10, 10, Bitmap.Config.Argb8888);
                tile.EraseColor(Color.Rgb(0, 200, 0));
                MapLibraryTests.SavePng(tile, Path.Combine(server, "Sat", "WMS0", "sat.png"));
                // The index lists sat.png near the map centre and far.png far from it; only
                // sat.png is expected on the phone.
                File.WriteAllText(Path.Combine(server, "Sat", "WMS0", "Index.INX"), "sat.png,500,520,520,500\nfar.png,9000,9100,9100,9000\n");
                // Roads is a vector layer kept on the phone: the office has no tiles for it, and it is skipped.
                File.WriteAllText(Path.Combine(phone.DaldaRix, "MapManager.txt"), "Sat,True,True,True,True,True\nRoads,True,True,True,True,True\n");

                // Syncing raises no dialog and leaves the map screen open.
                Assert.DoesNotContain("[dialog]", Do(phone, "tap btnMap", Fix, "tap syncMaps"));
                Assert.Equal("MapControllerV2", phone.Activity);
                // (580,840) is (509.999,509.999), inside the area sat.png covers.
                Assert.Equal("0,200,0", At(phone, "580,840")); // (510, 510)
                // The local layer folder holds the index and sat.png only, so far.png was never
                // fetched.
                Assert.Equal(new[] { "Index.INX", "sat.png" }, Directory.GetFiles(Path.Combine(phone.DaldaRix, "OS Data", "Sat", "WMS0")).Select(Path.GetFileName).OrderBy(f => f));
            }
            finally { Directory.Delete(server, true); }
        }
    }
}
