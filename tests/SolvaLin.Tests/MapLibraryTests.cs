/*
 * Tests the map library's drawing, snapping and background layers on real Bitmaps, in the way
 * MapControllerV2 uses them. Job features come from a small JFL drawn by JobRender; background
 * layers come from a vector group of binary .GRP/.PMM files and a raster tile index that MapPhone
 * writes under the OS Data folder. At centre (100,100) and 0.5 m a pixel a 200x200 bitmap spans
 * 50..150 in both axes, with north up, so world (x,y) lands at pixel (100+2(x-100), 100-2(y-100)).
 * Assertions read pixel colours at hand-worked places or returned coordinates and feature names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Android.Graphics;
using SelteTia;
using Xunit;
using Path = System.IO.Path;

namespace SolvaLin.Tests
{
    /// <summary>The map library (map) as MapControllerV2 drives it: centre (100,100) or (500,500), 0.5 m a pixel, 200x200 pixels.</summary>
    public class MapLibraryTests
    {
        /// <summary>
        /// Three features, one per geometry type, each with a _STYLE of colour and width; the
        /// point's style adds Name as its label field.
        /// </summary>
        const string Job = "{_FOID:\"P1\",_CLASS:\"Tree\",_STYLE:\"Red,2,Name\",_GEOM:\"POINT(90 110 0)\",Name:\"Oak\"},\n"
                         + "{_FOID:\"L1\",_CLASS:\"Kerb\",_STYLE:\"Blue,1\",_GEOM:\"LINESTRING(110 80 0,130 80 0)\"},\n"
                         + "{_FOID:\"A1\",_CLASS:\"Lawn\",_STYLE:\"Green,1\",_GEOM:\"POLYGON(60 60 0,80 60 0,80 80 0,60 80 0)\"},\n";

        /// <summary>
        /// Starts a phone so storage exists, writes the job to job.JFL and draws it onto white; the
        /// caller disposes the phone.
        /// </summary>
        static (Phone, map.JobRender, Bitmap) DrawnJob(string job = Job, bool bInspection = false)
        {
            var phone = new Phone();
            phone.Start();
            string file = Path.Combine(phone.Storage, "job.JFL");
            File.WriteAllText(file, job);
            var render = new map.JobRender(file, 1.0f);
            var bmp = Bitmap.CreateBitmap(200, 200, Bitmap.Config.Argb8888);
            bmp.EraseColor(Color.White);
            // The final flag is the inspection mode, passed through from the caller.
            render.DrawJob(bmp, 100, 100, 0.5, bInspection);
            return (phone, render, bmp);
        }

        internal static string Rgb(Bitmap bmp, int x, int y) { var c = bmp.GetPixel(x, y); return $"{c.R},{c.G},{c.B}"; }

        internal static void SavePng(Bitmap bmp, string file) { using var fs = File.Create(file); bmp.Compress(Bitmap.CompressFormat.Png, 100, fs); }

        [Fact]
        public void JobFeaturesAreDrawnInTheirStyleColoursAtTheirPlaces()
        {
            var (phone, render, bmp) = DrawnJob();
            using var _ = phone;
            // The picture is saved only for looking at by hand; no assertion reads it.
            SavePng(bmp, Path.Combine(phone.Storage, "job.png"));

            Assert.Equal("255,0,0", Rgb(bmp, 80, 80));      // the point (90,110): a red square
            Assert.Equal("0,0,255", Rgb(bmp, 140, 140));    // the line at y 80, x 110..130
            Assert.Equal("155,255,155", Rgb(bmp, 40, 160)); // inside the polygon: translucent green over white
            Assert.Equal("0,0,0", Rgb(bmp, 15, 160));       // its black edge at x 60, outside the fill
            Assert.Equal("255,255,255", Rgb(bmp, 150, 40));
        }

        [Fact]
        public void InspectionModeDrawsInspectedFeaturesUnderTheRest()
        {
            string job = "{_FOID:\"P1\",_CLASS:\"Gully\",_STYLE:\"Red,2\",_GEOM:\"POINT(100 100 0)\"},\n"
                       + "{_FOID:\"P2\",_CLASS:\"Gully\",_STYLE:\"Gray,2\",_GEOM:\"POINT(100 100 0)\"},\n";
            var (phone, render, bmp) = DrawnJob(job, true);
            using var _ = phone;
            // Inspection mode leaves the red point on top although the grey point comes later in
            // the file.
            Assert.Equal("255,0,0", Rgb(bmp, 100, 100));
            // Drawn again over the same bitmap in normal mode, the features go down in file order
            // and the later grey point covers the red.
            render.DrawJob(bmp, 100, 100, 0.5);
            Assert.Equal("136,136,136", Rgb(bmp, 100, 100));
        }

        [Fact]
        public void SnappingSelectsTheJobFeatureUnderTheTapAndHighlightsIt()
        {
            var (phone, render, bmp) = DrawnJob();
            using var _ = phone;
            double x = 92, y = 108;
            // The tap at (92,108) is about 2.8 m from the point, inside the radius of 50, so it
            // snaps and the coordinates are moved onto the feature.
            Assert.True(render.SnapToFeature(ref x, ref y, false, 50));
            Assert.Equal((90.0, 110.0), (x, y));
            // The selection reads as class/FOID.
            Assert.Equal("Tree/P1", render.getSelectedFeature(true));
            Assert.Equal("P1", Assert.Single(render.getSamePosFeatures()).sFoid);
            var feature = render.GetSelectedFeatureType();
            // Label field 1 of the point's style is Name, so the annotation is the feature's Name
            // value read from its source line.
            Assert.Equal("Oak", render.GetMapAnnoText(1, feature.sClass, feature.GetFullSourceData(Path.Combine(phone.Storage, "job.JFL")), true));
            render.DrawJob(bmp, 100, 100, 0.5, false);
            // Redrawing shows the selected point in orange at its pixel (80,80).
            Assert.Equal("255,165,0", Rgb(bmp, 80, 80));

            x = 150; y = 150;
            // A miss leaves both the coordinates and the earlier selection as they were.
            Assert.False(render.SnapToFeature(ref x, ref y));
            Assert.Equal((150.0, 150.0, "Tree/P1"), (x, y, render.getSelectedFeature(true)));
        }

        [Fact]
        public void AFeatureOfAnUnknownGeometryIsPassedOverWhenSnapping()
        {
            // The MULTIPOINT feature sits at the same place as the tree and comes first, so
            // snapping must skip it to pick the tree.
            var (phone, render, bmp) = DrawnJob("{_FOID:\"X1\",_CLASS:\"Note\",_STYLE:\"Red,2\",_GEOM:\"MULTIPOINT(90 110 0)\"},\n" + Job);
            using var _ = phone;
            double x = 92, y = 108;
            Assert.True(render.SnapToFeature(ref x, ref y, false, 50));
            Assert.Equal((90.0, 110.0, "Tree/P1"), (x, y, render.getSelectedFeature(true)));
        }

        [Fact]
        public void SnapRadiusZeroTakesOnlyAnExactHitAndDuplicateModeKeepsTheSelection()
        {
            var (phone, render, bmp) = DrawnJob();
            using var _ = phone;
            double x = 90.01, y = 110;
            // With radius 0 a tap 0.01 off the point is a miss, while the line's exact vertex
            // (110,80) below is a hit.
            Assert.False(render.SnapToFeature(ref x, ref y, false, 0));
            x = 110; y = 80;
            Assert.True(render.SnapToFeature(ref x, ref y, false, 0));
            Assert.Equal("Kerb/L1", render.getSelectedFeature(true));

            x = 91; y = 111;
            // In duplicate mode the position still snaps to the tree, but the selection stays on
            // the kerb.
            Assert.True(render.SnapToFeature(ref x, ref y, true, 50));
            Assert.Equal((90.0, 110.0, "Kerb/L1"), (x, y, render.getSelectedFeature(true)));
        }

        [Fact]
        public void TheLineSketchKeepsItsNodesAndTheTimesOfItsFirstAndLastNode()
        {
            var (phone, render, bmp) = DrawnJob();
            using var _ = phone;
            // A first argument of 0 clears the sketch, so its start time reads as the default
            // DateTime.
            render.AddNewLineNode(0, 0, 0, 0);
            Assert.Equal(default(DateTime), render.getStartGeom());
            render.AddNewLineNode(1, 100, 100, 5);
            DateTime first = render.getStartGeom();
            // The start time stays from the first node; only the end time moves with later nodes,
            // and z defaults to 0.
            render.AddNewLineNode(1, 110, 100);
            Assert.Equal(first, render.getStartGeom());
            Assert.True(first != default(DateTime) && render.getEndGeom() >= first);
            Assert.Equal("LINESTRING(100.000 100.000 5.000,110.000 100.000 0.000)", render.GetNewLineNodesAsWkt(false));

            render.DisplayLineNodes(bmp, Color.Orange, null);
            // The sketch runs from pixel (100,100) to (120,100), so (110,100) is midway along its
            // orange segment.
            Assert.Equal("255,165,0", Rgb(bmp, 110, 100));
            render.AddNewLineNode(0, 0, 0, 0);
            // Clearing empties the nodes and resets the end time as well.
            Assert.Equal((0, default(DateTime)), (render.LineNodes().Count, render.getEndGeom()));
        }

        // ---- background layers: a vector group and a raster tile under the OS folder ----

        static void Group(BinaryWriter w, string name, byte type, double x0, double y0, double x1, double y1)
        {
            // A 96-byte group record: a 40-byte UTF-16 name, a type byte, 7 pad bytes, then two
            // corners of three doubles with z 0.
            var b = new byte[40];
            Encoding.Unicode.GetBytes(name).CopyTo(b, 0);
            w.Write(b); w.Write(type); w.Write(new byte[7]);
            w.Write(x0); w.Write(y0); w.Write(0.0); w.Write(x1); w.Write(y1); w.Write(0.0);
        }

        static BinaryWriter Pmm(string file)
        {
            var w = new BinaryWriter(File.Create(file));
            // The header is one byte and five doubles, 41 bytes in all, which the empty-ring test
            // below skips with offset 41.
            w.Write((byte)1); for (int i = 0; i < 5; i++) w.Write(0.0);
            return w;
        }

        /// <summary>
        /// A 14-byte entity head: type byte, two ints, a short, then three bytes with the code in
        /// the middle.
        /// </summary>
        static void Entity(BinaryWriter w, byte type, int id2, byte code) { w.Write(type); w.Write(0); w.Write(id2); w.Write((short)0); w.Write((byte)0); w.Write(code); w.Write((byte)0); }

        static void Line(BinaryWriter w, int id2, byte code, params double[] xy)
        {
            Entity(w, 2, id2, code);
            w.Write((short)(xy.Length / 2)); w.Write(xy[0]); w.Write(xy[1]);
            // After the first point as doubles, each coordinate is stored as a short difference
            // from the previous x or y in hundredths, so the road 460..540 stores 8000 then 0; a
            // step over 327.67 would not fit a short.
            for (int i = 2; i < xy.Length; i++) w.Write((short)Math.Round((xy[i] - xy[i - 2]) * 100));
        }

        /// <summary>OS/Roads/Roads/Roads.GRP: a red 5-wide road along y 520 (line 1 of Roads.LAY) and a water area (470..500)², and OS/Raster: one blue tile over (450..550)²; K-Config.txt holds the NAME=value settings given.</summary>
        internal static Phone MapPhone(params string[] config)
        {
            var phone = new Phone(config);
            phone.Start();
            string os = Path.Combine(phone.DaldaRix, "OS Data"), roads = Path.Combine(os, "Roads", "Roads"), raster = Path.Combine(os, "Raster");
            Directory.CreateDirectory(roads); Directory.CreateDirectory(raster);
            Directory.CreateDirectory(Path.Combine(phone.DaldaRix, "Temp")); Directory.CreateDirectory(Path.Combine(phone.DaldaRix, "Cache"));
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Temp", "MapsLocation.txt"), os);
            // Each line is a layer name and five flags; the drawing test reads only the names,
            // from the last line up.
            File.WriteAllText(Path.Combine(phone.DaldaRix, "MapManager.txt"), "Roads,True,True,True,True,True\nRaster,True,True,True,True,True\n");
            File.WriteAllText(Path.Combine(phone.DaldaRix, "K-Style.txt"), "Roads,2,5,4\n");

            using (var w = new BinaryWriter(File.Create(Path.Combine(roads, "Roads.GRP"))))
            {
                // The first record has an empty name and type 0; the next two name the line and
                // area files, all over 460..540.
                Group(w, "", 0, 460, 460, 540, 540);
                Group(w, "1L.PMM", 5, 460, 460, 540, 540);
                Group(w, "1A.PMM", 5, 460, 460, 540, 540);
            }
            int ringPos;
            using (var w = Pmm(Path.Combine(roads, "1L.PMM")))
            {
                Line(w, 1, 1, 460, 520, 540, 520);
                // The ring's byte offset is captured before writing it, so the area entity can
                // point at it.
                ringPos = (int)w.BaseStream.Position;
                // Code 254 marks the closed square as an area ring rather than a line to draw.
                Line(w, 2, 254, 470, 470, 500, 470, 500, 500, 470, 500, 470, 470);
            }
            using (var w = Pmm(Path.Combine(roads, "1A.PMM")))
            {
                Entity(w, 4, 3, 9);
                w.Write(470.0); w.Write(470.0); w.Write(500.0); w.Write(500.0); w.Write((short)1);
                // One polygon with one segment entry, which carries the ring's offset ringPos in
                // 1L.PMM.
                w.Write((short)1); w.Write(0); w.Write(2); w.Write(ringPos); w.Write(1);
            }
            File.WriteAllText(Path.Combine(roads, "Roads.LAY"), "Roads\nName:High Street,Width:6\n");

            var tile = Bitmap.CreateBitmap(10, 10, Bitmap.Config.Argb8888);
            tile.EraseColor(Color.Rgb(0, 0, 200));
            SavePng(tile, Path.Combine(raster, "tile.png"));
            // The index gives the tile file and its extents, here the square 450..550.
            File.WriteAllText(Path.Combine(raster, "Index.INX"), "tile.png,450,550,550,450\n");
            return phone;
        }

        [Fact]
        public void MapManagerLayersAreDrawnRasterUnderVector()
        {
            using var phone = MapPhone();
            var render = new map.MapRender.clsVectorRender(1.0f);
            var bmp = Bitmap.CreateBitmap(200, 200, Bitmap.Config.Argb8888);
            bmp.EraseColor(Color.White);
            // At centre (500,500) and 0.5 m a pixel the 200x200 bitmap spans 450..550, so the tile
            // fills it and y 520 falls on pixel row 60.
            render.intialiseMapCenter(bmp, 500, 500, 0.5);
            // as MapControllerV2.MapZoom: the listed layers from the bottom up, a folder's Index.INX or else the .GRP in its sub-folders
            foreach (string layer in File.ReadAllLines(Path.Combine(phone.DaldaRix, "MapManager.txt")).Reverse())
            {
                string folder = SelteTia.SelteTia.GetOSFolder() + "/" + layer.Split(',')[0];
                // A folder with Index.INX is a raster layer; any other folder is drawn from the
                // first .GRP of each sub-folder.
                if (File.Exists(folder + "/Index.INX")) render.DrawRasterOverlay(bmp, folder + "/Index.INX", 500, 500, 0.5, true);
                else foreach (string sub in Directory.GetDirectories(folder)) render.DrawVectorOverlay(bmp, Directory.GetFiles(sub, "*.GRP")[0], 500, 500, 0.5, true);
            }
            SavePng(bmp, Path.Combine(phone.Storage, "layers.png"));

            Assert.Equal("0,0,200", Rgb(bmp, 170, 170));    // the raster tile
            Assert.Equal("255,0,0", Rgb(bmp, 150, 60));     // the road, styled by K-Style.txt
            // Row 62 is two pixels off the road's centre row 60, so the stroke takes its width
            // from K-Style.txt.
            Assert.Equal("255,0,0", Rgb(bmp, 150, 62));
            // The area 470..500 covers pixels 40..100 across and 100..160 down, so (70,130) is
            // inside it.
            Assert.Equal("153,255,255", Rgb(bmp, 70, 130)); // the water area
            Assert.Equal("136,136,136", Rgb(bmp, 70, 160)); // its grey outline; the ring itself (code 254) is no line

            render.DisplayDistance(bmp); // a quarter of the width is 25 m, so the scale bar is 20 m: 40 px ending 20 px from the corner
            // The bar covers pixels 140..180 on row 180, so 141 is black and 139 still shows the
            // blue tile.
            Assert.Equal(("0,0,0", "0,0,200"), (Rgb(bmp, 141, 180), Rgb(bmp, 139, 180)));
        }

        [Fact]
        public void ABackgroundFeatureIsSnappedAndItsLayAttributesStored()
        {
            using var phone = MapPhone();
            var render = new map.MapRender.clsVectorRender(1.0f);
            render.intialiseMapCenter(Bitmap.CreateBitmap(200, 200, Bitmap.Config.Argb8888), 500, 500, 0.5);
            string grp = SelteTia.SelteTia.GetOSFolder() + "/Roads/Roads/Roads.GRP";
            int line = 0;
            // The tap sits inside the water area, 35 m from the road, and is not snapped.
            Assert.False(render.SnaptoSpecificVectorOverlay(grp, 485, 485, ref line, false)); // inside the area, away from the road
            // At (500,525) the road at y 520 is 5 m away; the snapped line's number is written to
            // line.
            Assert.True(render.SnaptoSpecificVectorOverlay(grp, 500, 525, ref line, false));
            Assert.Equal(1, line);
            Assert.Equal("LINESTRING(460.000 520.000 0.000,540.000 520.000 0.000)", render._snappedNodeGeom);
            Assert.Equal("Name:High Street,Width:6", render.GetVectorAttributes(grp, line, true));
            // Storing attributes also writes each value to Cache under its field name, as Name.TXT
            // here.
            Assert.Equal("High Street", File.ReadAllText(Path.Combine(phone.DaldaRix, "Cache", "Name.TXT")));
            Assert.Equal("", render.GetVectorAttributes(grp, 5, true)); // past the last line of Roads.LAY
        }

        /// <summary>Whether this process holds a file open under the folder whose name ends so.</summary>
        static bool IsOpen(string sFolder, string sEnd) =>
            new DirectoryInfo("/proc/self/fd").GetFiles().Select(fd => { try { return fd.LinkTarget ?? ""; } catch (IOException) { return ""; } })
                .Any(t => t.StartsWith(sFolder) && t.EndsWith(sEnd));

        [Fact]
        public void AStyleLineOfThreeFieldsAndAnAreaWithAnEmptyRingLeaveTheLayerDrawnAndItsFilesClosed()
        {
            using var phone = MapPhone();
            // This style line has three fields where the Roads line has four.
            File.AppendAllText(Path.Combine(phone.DaldaRix, "K-Style.txt"), "Rivers,4,3\n");
            // Before the water area, an area whose one polygon lists no segment.
            string grp = SelteTia.SelteTia.GetOSFolder() + "/Roads/Roads/Roads.GRP", area = Path.Combine(Path.GetDirectoryName(grp), "1A.PMM");
            byte[] old = File.ReadAllBytes(area);
            using (var w = Pmm(area))
            {
                Entity(w, 4, 4, 9);
                w.Write(470.0); w.Write(470.0); w.Write(500.0); w.Write(500.0); w.Write((short)1); w.Write((short)0);
                // The old file's bytes from 41 on, past its header, are the original water area,
                // which now follows the empty one.
                w.Write(old, 41, old.Length - 41);
            }

            var render = new map.MapRender.clsVectorRender(1.0f);
            var bmp = Bitmap.CreateBitmap(200, 200, Bitmap.Config.Argb8888);
            bmp.EraseColor(Color.White);
            render.DrawVectorOverlay(bmp, grp, 500, 500, 0.5, true);
            Assert.Equal("255,0,0", Rgb(bmp, 150, 60));     // the road, styled by K-Style.txt
            Assert.Equal("153,255,255", Rgb(bmp, 70, 130)); // the water area
            // No .PMM file under storage may still be open once drawing ends.
            Assert.False(IsOpen(phone.Storage, ".PMM"));
        }

        [Fact]
        public void OverlayExtentsGiveTheCentreAndAScaleThatFitsTheWindow()
        {
            using var phone = MapPhone();
            var render = new map.MapRender.clsVectorRender(1.0f);
            // The 40x20 bitmap sets the window the raster extents must fit.
            render.intialiseMapCenter(Bitmap.CreateBitmap(40, 20, Bitmap.Config.Argb8888), 0, 0, 1);
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            render.GetOverlayExtents(SelteTia.SelteTia.GetOSFolder() + "/Roads/Roads/Roads.GRP", ref x0, ref y0, ref x1, ref y1);
            // The group's extents are the 460..540 corners from its records.
            Assert.Equal((460.0, 460.0, 540.0, 540.0), (x0, y0, x1, y1));
            PT3D centre = new PT3D(0, 0, 0);
            int level = 0;
            render.GetINXExtents(SelteTia.SelteTia.GetOSFolder() + "/Raster/Index.INX", ref centre, ref level);
            // The tile's square 450..550 gives the centre (500,500), with level 5 as the scale for
            // this window.
            Assert.Equal((500.0, 500.0, 5), (centre.x, centre.y, level));
        }
    }
}
