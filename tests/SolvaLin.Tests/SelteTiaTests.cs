/*
 * Checks the SelteTia and KMTMaths helpers the app uses for line geometry, feature job files,
 * settings files, geometry text and value formatting. Each test calls the static methods directly
 * with small hand-built inputs. Most tests write a temporary file, run the method on its path and
 * read the file back, so they depend on the exact line layout and CRLF breaks they write. Tests
 * that need the app's folders or an activity first build a Phone with config values and call
 * Start, after which GetMobileDataFolder, GetTempFolder and GetFilterFile point at that phone's
 * storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelteTia;
using Xunit;

namespace SolvaLin.Tests
{
    public class SelteTiaTests
    {
        /// <summary>
        /// An eastward run of 100 and then a northward run of 100 that climbs from z 0 to z 10, so
        /// chainage 100 is the corner; a fresh list is built on each call.
        /// </summary>
        static List<PT3D> Bend() => new List<PT3D> { new PT3D(0, 0, 0), new PT3D(100, 0, 0), new PT3D(100, 100, 10) };

        [Fact]
        public void ChainageAndOffsetDownALineComeBackToThePoint()
        {
            // Both must be assigned before being passed by ref; each call overwrites them.
            double dChn = 0, dOff = 0;
            // North of an eastward run is left (negative); east of the northward run is right.
            foreach (var (pt, chn, off) in new[] { (new PT3D(50, 10, 0), 50.0, -10.0), (new PT3D(110, 50, 0), 150.0, 10.0) })
            {
                // Worked case: (50,10) is 50 along the first run and 10 north of it, giving offset
                // -10; (110,50) is 50 up the second run, so chainage 100+50=150, and 10 east,
                // giving +10. CalcXYDownLine must turn each pair back into the same x and y.
                Assert.True(KMTMaths.CalcChainageDownLine(Bend(), pt, ref dChn, ref dOff));
                Assert.Equal(chn, dChn, 6);
                Assert.Equal(off, dOff, 6);
                PT3D back = KMTMaths.CalcXYDownLine(Bend(), dChn, dOff);
                Assert.Equal(pt.x, back.x, 6);
                Assert.Equal(pt.y, back.y, 6);
            }
            // Chainage 150 is halfway up the second run, so z is interpolated between 0 and 10 to
            // give 5.
            Assert.Equal(5, KMTMaths.CalcXYDownLine(Bend(), 150, 0).z, 6);
            // The first run heads east, and the expected PI/2 shows bearings are a quarter turn
            // from north for east.
            Assert.Equal(System.Math.PI / 2, KMTMaths.CalcBearingDownLine(Bend(), 50), 6);

            // Off the start: not on the line, and the chainage runs on backwards.
            Assert.False(KMTMaths.CalcChainageDownLine(Bend(), new PT3D(-5, 3, 0), ref dChn, ref dOff));
            // (-5,3) projects 5 before the start, so the chainage is -5 even though the call
            // returns false.
            Assert.Equal(-5, dChn, 6);
            // Outside the bend, the offset is the distance to the corner.
            Assert.True(KMTMaths.CalcChainageDownLine(Bend(), new PT3D(103, -4, 0), ref dChn, ref dOff));
            // (103,-4) lies past the end of the first run and before the start of the second, so
            // it snaps to the corner at chainage 100; its distance from (100,0) is sqrt(9+16)=5.
            Assert.Equal(100, dChn, 6);
            Assert.Equal(5, dOff, 6);
        }

        [Fact]
        public void PointInPolygonFindsTheAreaThatHoldsThePoint()
        {
            string sJFL = Path.GetTempFileName();
            File.WriteAllLines(sJFL, new[] {
                "{_FOID:\"L1\",_CLASS:\"Kerb\",_GEOM:\"LINESTRING(0 0 0,50 50 0)\"},",
                "{_FOID:\"P1\",_CLASS:\"Pond\",_GEOM:\"POLYGON(0 0 0,10 0 0,10 10 0,0 10 0,0 0 0)\"},",
                "{_FOID:\"P2\",_CLASS:\"Field\",_GEOM:\"POLYGON(20 0 0,40 0 0,30 20 0)\"},"});
            // P2 is the triangle (20,0),(40,0),(30,20) with its first point not repeated; (30,5)
            // is inside, and the matching line comes back, checked by its FOID text.
            Assert.Contains("_FOID:\"P2\"", KMTMaths.PointInPolygon(sJFL, new PT3D(30, 5, 0)));
            Assert.Contains("_FOID:\"P1\"", KMTMaths.PointInPolygon(sJFL, new PT3D(5, 5, 0)));
            // At y 15 the triangle spans x 27.5 to 32.5, so x 38 is outside it and outside P1,
            // giving an empty string.
            Assert.Equal("", KMTMaths.PointInPolygon(sJFL, new PT3D(38, 15, 0)));
            File.Delete(sJFL);
            // Once the file is gone, the query that found P1 gives an empty string instead of
            // throwing.
            Assert.Equal("", KMTMaths.PointInPolygon(sJFL, new PT3D(5, 5, 0)));
        }

        [Fact]
        public void FieldNamesSkipCommasAndColonsInValues()
        {
            // The Note value holds both a colon and a comma, yet only the four names come back.
            Assert.Equal(new[] { "_FOID", "_CLASS", "_GEOM", "Note" },
                SelteTia.SelteTia.ExtractJSONFieldNames("{_FOID:\"A-1\",_CLASS:\"Kerb\",_GEOM:\"LINESTRING(1 2 0,3 4 0)\",Note:\"at 10:30, wet\"},"));
            // Config-style text with no braces and CRLF between entries yields its names too.
            Assert.Equal(new[] { "COMPANY", "LIVEDIG" }, SelteTia.SelteTia.ExtractJSONFieldNames("\r\nCOMPANY:\"Acme\",\r\nLIVEDIG:\"Yes\",\r\n"));
        }

        [Fact]
        public void DeleteFeatureBlanksOnlyTheLineOfThatFoidAndClass()
        {
            string sJFL = Path.GetTempFileName();
            string[] sLines = {
                "{_FOID:\"N-1\",_CLASS:\"Pond Line_Node\",PARENTID:\"A-1\"},",
                "{_FOID:\"A-1\",_CLASS:\"Pond\",_GEOM:\"POINT(1 2 0)\"},",
                "{_FOID:\"A-1\",_CLASS:\"Pond-Edge\",_GEOM:\"POINT(1 2 0)\"},",
                "{_FOID:\"B-2\",_CLASS:\"Kerb\",_GEOM:\"POINT(1 2 0)\"},"};
            File.WriteAllText(sJFL, string.Join("\r\n", sLines) + "\r\n");
            // The length is kept to check that deleting blanks a line in place instead of removing
            // bytes.
            long lLength = new FileInfo(sJFL).Length;

            // The class must match exactly: the "Pond" line sharing A-1 stays and only "Pond-Edge"
            // goes.
            SelteTia.SelteTia.DeleteFeature(sJFL, "A-1", "Pond-Edge");
            // A single "class/FOID" argument is the other way to name a feature.
            SelteTia.SelteTia.DeleteFeature(sJFL, "Kerb/B-2");
            string[] sAfter = File.ReadAllLines(sJFL);
            // Lines are trimmed because a blanked line is whitespace only, keeping the file length
            // checked on the next line.
            Assert.Equal(new[] { sLines[0], sLines[1], "", "" }, sAfter.Select(l => l.Trim()));
            Assert.Equal(lLength, new FileInfo(sJFL).Length);
            // With no class, the first line of that FOID goes.
            SelteTia.SelteTia.DeleteFeature(sJFL, "A-1", "");
            // The N-1 line, which names A-1 only as PARENTID, is not taken as a match, so the Pond
            // line is the first one blanked.
            Assert.Equal(sLines[0], File.ReadAllLines(sJFL)[0]);
            Assert.Equal("", File.ReadAllLines(sJFL)[1].Trim());
            File.Delete(sJFL);
        }

        [Fact]
        public void DeleteFeatureBlanksItsOwnLineAfterCharactersOfMoreThanOneByte()
        {
            string sJFL = Path.GetTempFileName();
            string[] sLines = {
                "{_FOID:\"A-1\",_CLASS:\"Bend\",Note:\"45° for £20\"},",
                "{_FOID:\"B-2\",_CLASS:\"Kerb\",Note:\"café\"},",
                "{_FOID:\"C-3\",_CLASS:\"Kerb\"},"};
            // File.WriteAllText writes UTF-8, where °, £ and é take two bytes each, so the byte
            // position of the B-2 line differs from its character position.
            File.WriteAllText(sJFL, string.Join("\r\n", sLines) + "\r\n");
            SelteTia.SelteTia.DeleteFeature(sJFL, "Kerb/B-2");
            Assert.Equal(new[] { sLines[0], "", sLines[2] }, File.ReadAllLines(sJFL).Select(l => l.Trim()));
            File.Delete(sJFL);
        }

        [Fact]
        public void SecondaryFeaturesAreWrittenToTheJobFileAndReplacedOnEdit()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            string sJFL = Path.Combine(SelteTia.SelteTia.GetMobileDataFolder(), "J1", "J1.JFL");
            Directory.CreateDirectory(Path.GetDirectoryName(sJFL));
            string sPond = "{_FOID:\"A-1\",_CLASS:\"Pond\",_STYLE:\"Blue,1\",_GEOM:\"POLYGON(0 0 0,10 0 0,10 10 0,0 10 0)\",Depth:\"2\"},";
            File.WriteAllText(sJFL, sPond + "\r\n");

            // The first call, with true, adds the secondary features for a 10 by 10 square; the
            // second, with false, is an edit to a 20 by 20 square.
            KMTUserFeatures.CreateSecondaryFeatures("A-1", "POLYGON(0 0 0,10 0 0,10 10 0,0 10 0)", "Pond", sPond, true, "J1", "Blue,1", "A-1");
            KMTUserFeatures.CreateSecondaryFeatures("A-1", "POLYGON(0 0 0,20 0 0,20 20 0,0 20 0)", "Pond", sPond, false, "J1", "Blue,1", "A-1");

            var sLines = File.ReadAllLines(sJFL).Where(l => l.Trim() != "").ToList();
            // Four classes with no repeats show the edit replaced the first set of secondary
            // features instead of adding a second set.
            Assert.Equal(new[] { "Pond", "Pond-Edge", "Pond-Crown", "Pond-Edge-Centre" }, sLines.Select(l => SelteTia.SelteTia.ExtractJSONfield("_CLASS", l)));
            Assert.All(sLines, l => Assert.Equal("A-1", SelteTia.SelteTia.ExtractJSONfield("_FOID", l)));
            // The crown copies the parent's Depth attribute.
            Assert.Equal("2", SelteTia.SelteTia.ExtractJSONfield("Depth", sLines[2]));
            // (10,10) is the centre of the edited 20 square, not the (5,5) of the first, written
            // with three decimals.
            Assert.Equal("POINT(10.000 10.000 0.000)", SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLines[2]));
            // The edge-centre line runs from that centre to (10,0), the midpoint of the first side
            // from (0,0) to (20,0).
            Assert.Equal("LINESTRING(10.000 10.000 0.000,10.000 0.000 0.000)", SelteTia.SelteTia.ExtractJSONfield("_GEOM", sLines[3]));
        }

        [Fact]
        public void TheNemaSentenceIsReadBackFromTheFileItIsWrittenTo()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            SelteTia.SelteTia.WriteNEMAFile("$PLTIT,HV,12.50,M,45.0,D,3.0,D,12.52,M*6A");
            // DataEntryController.ReturnNEMAValue reads field N of this file.
            string sRead = File.ReadAllText(SelteTia.SelteTia.GetTempFolder() + "/NEMA.txt");
            // Fields count from zero: "$PLTIT" is 0 and "HV" is 1, so field 2 is "12.50".
            Assert.Equal("12.50", SelteTia.SelteTia.getCSVField(2, sRead, ","));
        }

        [Fact]
        public void TheMapFilterAddsIsolatedClassesOrGroupsAndAllClearsThem()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "CURRENTJOB=J1");
            phone.Start();
            var activity = phone.Device.Current;
            // The job is also put in the activity's Job.preferences store, alongside CURRENTJOB in
            // the config.
            activity.GetSharedPreferences("Job.preferences", Android.Content.FileCreationMode.Private).Edit().PutString("CurrentJob", "J1").Commit();
            string sJFL = Path.Combine(Directory.CreateDirectory(Path.Combine(SelteTia.SelteTia.GetMobileDataFolder(), "J1")).FullName, "J1.JFL");
            File.WriteAllText(sJFL, "{_FOID:\"A\",_CLASS:\"Wall\"},\r\n{_FOID:\"B\",_CLASS:\"Kerb\"},\r\n{_FOID:\"C\",_CLASS:\"Kerb_Defect\"},\r\n");
            string sDialog = "";
            // Opens the prompt, lets the device settle so the dialog is on screen, keeps its text
            // in sDialog, makes the choice, then blocks on the task for the returned value. Cancel
            // is a button and is pressed; other items are chosen from the list.
            string Pick(string sItem)
            {
                var task = KMTUserFeatures.FilterPromptAsync(activity);
                phone.Device.Settle();
                sDialog = phone.Device.Screen();
                phone.Do((sItem == "Cancel" ? "press " : "choose ") + sItem);
                return task.Result;
            }

            Assert.Equal("Wall", Pick("Wall"));
            Assert.Equal("Filter by groups", Pick("Filter by groups"));
            Assert.Equal("Cancel", Pick("Cancel"));
            // This is the dialog opened after "Filter by groups": it lists the Kerb and Wall
            // groups, with Kerb_Defect not listed by itself.
            Assert.Contains("All | Kerb | Wall | Filter Form", sDialog);
            Assert.Equal("Kerb", Pick("Kerb"));
            // The earlier Wall pick is kept, and the Kerb group is written as its whole class
            // list, including Kerb_Condition, which the job file does not hold.
            Assert.Equal(new[] { "Wall", "Kerb,Kerb_Condition,Kerb_Defect" }, File.ReadAllLines(SelteTia.SelteTia.GetFilterFile()));
            Pick("All");
            SelteTia.SelteTia.WriteFilterFile("Wall");
            Assert.Equal(new[] { "Wall" }, File.ReadAllLines(SelteTia.SelteTia.GetFilterFile()));
            // Filter Form is only picked; its result is not checked.
            Pick("Filter Form");
        }

        [Fact]
        public void SavingASettingReplacesOnlyTheLineOfThatName()
        {
            string sConfig = Path.GetTempFileName();
            // "ID" after a longer name ending in it, on the first line, and on a last line with no line break
            foreach (string sFile in new[] { "COMPANY:\"Acme\",\r\nJOBID:\"J7\",\r\nID:\"1\",\r\n", "ID:\"1\",\r\nJOBID:\"J7\",\r\n", "JOBID:\"J7\",\r\nID:\"1\"," })
            {
                File.WriteAllText(sConfig, sFile);
                SelteTia.SelteTia.SetSetting("ID", "2", sConfig);
                Assert.Equal("J7", SelteTia.SelteTia.GetSetting("JOBID", sConfig));
                Assert.Equal("2", SelteTia.SelteTia.GetSetting("ID", sConfig));
                // Exactly one ID line is left, so the value was replaced, not added, in each of
                // the three layouts.
                Assert.Single(File.ReadAllLines(sConfig), l => l.StartsWith("ID:"));
            }
            File.Delete(sConfig);
        }

        [Fact]
        public void GeometryTextUsesPointDecimalsInAnyCultureAndReadsStandardPolygons()
        {
            // Standard polygon text with double parentheses is read, and WKTtoPT gives its first
            // point.
            Assert.Equal(1.5, SelteTia.SelteTia.WKTtoPT("POLYGON((1.5 2 3,4 5 6,1.5 2 3))").x);
            var pts = new List<PT3D>();
            // The closing point that repeats the first is counted, giving 3.
            Assert.Equal(3, SelteTia.SelteTia.WKTtoPTS("POLYGON((1.5 2 3,4 5 6,1.5 2 3))", pts));
            Assert.Equal(1.5, pts[0].x);

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so this checks that writing and parsing geometry
            // ignore the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                string sLine = SelteTia.SelteTia.PTStoWKT(new List<PT3D> { new PT3D(1.5, 2.25, 0), new PT3D(3, 4.5, 1) }, false);
                Assert.Equal("LINESTRING(1.500 2.250 0.000,3.000 4.500 1.000)", sLine);
                Assert.Equal(2, SelteTia.SelteTia.WKTtoPTS(sLine, pts));
                Assert.Equal((3.0, 4.5, 1.0), (pts[1].x, pts[1].y, pts[1].z));
                Assert.Equal("POINT(1.500 2.250 0.000)", new PT3D(1.5, 2.25, 0).AsWKT());
                PT3D pt = SelteTia.SelteTia.WKTtoPT("POINT(1.500 2.250 0.000)");
                Assert.Equal((1.5, 2.25), (pt.x, pt.y));
                Assert.Equal(2.25, SelteTia.SelteTia.WKTtoPT(sLine).y);
            }
            finally
            {
                // The culture is restored even if an assert fails, so later tests on this thread
                // are unaffected.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void IncrementedAndOverwrittenValuesKeepTheirForm()
        {
            // The number after the letters goes up by one and keeps its three digits, 009 giving
            // 010.
            Assert.Equal("KB010", SelteTia.SelteTia.IncrementValue("KB009", "KB005", false));
            // With an empty first value, the second value 5 is increased to 6.
            Assert.Equal("6", SelteTia.SelteTia.IncrementValue("", "5", false));
            // A value with no number gets 1 appended.
            Assert.Equal("Gate1", SelteTia.SelteTia.IncrementValue("Gate", "", false));
            // Only the field named Prefix changes; SubPrefix, whose name ends in Prefix, keeps X.
            Assert.Equal("{_FOID:\"A\",SubPrefix:\"X\",Prefix:\"DUP\"},",
                SelteTia.SelteTia.OverwriteDefaultValue("{_FOID:\"A\",SubPrefix:\"X\",Prefix:\"K$1\"},", "Prefix", "DUP"));
        }
    }
}
