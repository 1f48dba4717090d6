using System.IO;
using System.Linq;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>The older map screen (MapController), started by hand as `start MapController MapType=N`.</summary>
    public class OlderMapTests
    {
        [Fact]
        public void TheOlderMapDrawsTheJobSelectsAFeatureAndReturnsAPickedPoint()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN", "CURRENTJOB=J1");
            File.WriteAllText(phone.Job("J1"), "{_FOID:\"P1\",_CLASS:\"Tree\",_STYLE:\"Red,2\",_GEOM:\"POINT(651400 313200 0)\"},\r\n"
                + "{_FOID:\"L1\",_CLASS:\"Kerb\",_STYLE:\"Blue,3\",_GEOM:\"LINESTRING(651380 313190 0,651420 313190 0)\"},\r\n");
            phone.Start();
            // The fix is E 651411.219 N 313180.598; the map centres on it at 0.125 m a pixel, so on the
            // 1080x1920 view P1 is at (450, 805) and the line's point (651390, 313190) at (370, 880).
            string shot = Path.Combine(phone.Storage, "map.png");
            phone.Do("tap btnlogin", "start MapController MapType=0", "gps 52.658007834 1.716073973 108.05 3", "shot picMap '" + shot + "'");
            var map = Android.Graphics.BitmapFactory.DecodeFile(shot);
            Assert.Equal(Android.Graphics.Color.Red, map.GetPixel(450, 805));
            Assert.Equal(Android.Graphics.Color.Blue, map.GetPixel(370, 880));
            // The GPS marker is drawn at the device's density (2): its ring has a radius of 35 px.
            Assert.Equal(Android.Graphics.Color.Red, map.GetPixel(565, 935));
            // Zoom in halves the metres a pixel: P1 moves twice as far from the centre.
            phone.Do("tap btnZoomIn", "shot picMap '" + shot + "'");
            Assert.Equal(Android.Graphics.Color.Red, Android.Graphics.BitmapFactory.DecodeFile(shot).GetPixel(360, 650));
            phone.Do("tap btnZoomOut");

            Assert.Contains("Toast: Tree/P1", phone.Do("touch picMap DOWN 450 805", "touch picMap UP 450 805"));
            phone.Do("tap btnEdit");
            Assert.Equal("Result of MapController: Ok bPenEdit=True Class=Tree Foid=P1 PenOrRecord=2", phone.Device.Printed.Last(l => l.StartsWith("Result of ")));

            // Picking mode: a tap 60 px right of and above the centre is 7.5 m east and north of the fix.
            phone.Do("start MapController MapType=1", "gps 52.658007834 1.716073973 108.05 3", "touch picMap DOWN 600 900", "touch picMap UP 600 900", "tap btnLocationSave");
            Assert.Equal("Result of MapController: Ok East=651418.719 North=313188.098 ReturnedGEOM=POINT(651418.719 313188.098 0.000)", phone.Device.Printed.Last(l => l.StartsWith("Result of ")));
        }

        [Fact]
        public void TheOlderMapDrawsTheJobWhenThereIsNoMapManagerFile()
        {
            // No MapManager.txt is installed for the Ireland 1975 projection.
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=Ireland 1975", "CURRENTJOB=J1");
            File.WriteAllText(phone.Job("J1"), "{_FOID:\"P1\",_CLASS:\"Tree\",_STYLE:\"Red,2\",_GEOM:\"POINT(315900 234710 0)\"},\r\n");
            phone.Start();
            // The fix is E 315919.986 N 234694.151, so P1 is at (380, 833).
            string shot = Path.Combine(phone.Storage, "map.png");
            phone.Do("tap btnlogin", "start MapController MapType=0", "gps 53.35 -6.26 20 3", "shot picMap '" + shot + "'");
            Assert.False(File.Exists(Path.Combine(phone.DaldaRix, "MapManager.txt")));
            Assert.Equal(Android.Graphics.Color.Red, Android.Graphics.BitmapFactory.DecodeFile(shot).GetPixel(380, 833));
            Assert.Contains("Toast: Tree/P1", phone.Do("touch picMap DOWN 380 833", "touch picMap UP 380 833"));
        }

        [Theory]
        [InlineData("tap btnSaveLocation", "gps 52.658007834 1.716073973 108.05 3", "tap btnSaveLocation")]
        [InlineData("tap btnGPSNext", "choose 'Auto Record: Start'", "gps 52.658007834 1.716073973 108.05 3")]
        public void TheOlderMapRecordsALineFromGpsPositionsToTheMillimetre(params string[] firstNode)
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN", "CURRENTJOB=J1");
            phone.Job("J1");
            phone.Start();
            phone.Do("tap btnlogin", "start MapController MapType=2", "gps 52.658007834 1.716073973 108.05 3");
            phone.Do(firstNode);
            phone.Do("gps 52.658107834 1.716173973 108.05 3", "tap btnLocationSave");
            Assert.Equal("Result of MapController: Ok ReturnedGEOM=LINESTRING(651411.219 313180.598 0.000,651417.405 313192.065 0.000) Suspended=False", phone.Device.Printed.Last(l => l.StartsWith("Result of ")));
        }

        [Fact]
        public void TheNavigationArrowLeavesNoReaderOpenOnTheJobFile()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN", "CURRENTJOB=J1");
            string jfl = phone.Job("J1");
            File.WriteAllText(jfl, "{_FOID:\"P1\",_CLASS:\"Tree\",_STYLE:\"Red,2\",_GEOM:\"POINT(651400 313200 0)\"},\r\n");
            phone.Start();
            phone.Do("tap btnlogin", "start MapController MapType=0", "gps 52.658007834 1.716073973 108.05 3", "touch picMap DOWN 450 805", "touch picMap UP 450 805",
                "tap btnMapTools", "choose Navigation", "press 'Navigational Arrow'");
            for (int i = 0; i < 3; i++)
                phone.Do("gps 52.658007834 1.716073973 108.05 3");
            // Each fix reads the job file for the feature's position; no handle on it stays open.
            Assert.DoesNotContain(Path.GetFullPath(jfl), new DirectoryInfo("/proc/self/fd").GetFiles().Select(f => f.LinkTarget));
        }
    }
}
