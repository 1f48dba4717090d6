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
    }
}
