using System.IO;
using Android.Content;
using SelteTia;
using Xunit;

namespace SolvaLin.Tests
{
    public class PositionTests
    {
        // The published OSTN02 example point: ETRS89 52°39'28.8282"N 1°42'57.8663"E, on the
        // National Grid projection E 651307.003 N 313255.686, in OSGB36 E 651409.903 N 313177.270.
        const double Lat = 52.658007834, Lng = 1.716073973;

        [Fact]
        public void AFixIsStoredAndShownAsAGridPositionOfTheProjectionSetting()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN");
            phone.Start();
            phone.Do("type edtCurrentUser bob", "tap btnlogin", "gps 52.658007834 1.716073973 108.05 3");
            ISharedPreferences prefs = phone.Device.Current.GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            // The asset TRN is empty, so the Helmert transformation gives it, within a few metres.
            Assert.InRange(SelteTia.SelteTia.ToDouble(prefs.GetString("Easting", "")), 651406, 651414);
            Assert.InRange(SelteTia.SelteTia.ToDouble(prefs.GetString("Northing", "")), 313173, 313181);
            Assert.Contains("E " + prefs.GetString("Easting", "") + " N " + prefs.GetString("Northing", ""), phone.Screen);

            // Each fix takes the setting as it is then; ITM as PROJ computes it from the published definition.
            phone.Configure("COMPANY=Acme", "USERNAME=bob", "PROJECTION=ITM");
            phone.Do("gps 53.35 -6.26 100 3");
            Assert.Equal("715845.936", prefs.GetString("Easting", ""));
            Assert.Equal("734720.331", prefs.GetString("Northing", ""));
            Assert.Equal("100.000", prefs.GetString("Level", ""));
        }

        [Fact]
        public void Ostn02ShiftsAreInterpolatedAndHelmertIsUsedWhereTheGridHasNoNodes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "trn-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string trn = Path.Combine(dir, "OSTN02.TRN");
            // The four nodes around the point; the shifts change by 1 m a node east (SE) and north (SN, SG).
            File.WriteAllText(trn, "Point_ID,ETRS89_Easting,ETRS89_Northing,SE,SN,SG,Flag\n" +
                "220065,651000,313000,102.593,-78.672,44.000,1\n220066,652000,313000,103.593,-78.672,44.000,1\n" +
                "220767,652000,314000,103.593,-77.672,45.000,1\n220766,651000,314000,102.593,-77.672,45.000,1\n");
            var cs = new UKCoordSys();
            cs.SetCoordSystem("UKOSTN", trn);
            cs.LatLngAltToENZ(Lat, Lng, 108.05, out double e, out double n, out double z);
            Assert.Equal(651409.903, e, 0.002);
            Assert.Equal(313177.270, n, 0.002);
            Assert.Equal(108.05 - 44.255686, z, 0.002);
            cs.ENZToLatLngAlt(e, n, z, out double lat, out double lng, out double alt, "N");
            Assert.Equal(Lat, lat, 1e-8);
            Assert.Equal(Lng, lng, 1e-8);
            Assert.Equal(108.05, alt, 0.001);

            // 2 km west the grid has no nodes: Helmert, as with no file at all.
            cs.LatLngAltToENZ(Lat, Lng - 0.03, 108.05, out double eWest, out double nWest, out _);
            var helmert = new UKCoordSys();
            helmert.SetCoordSystem("UKOSTN", Path.Combine(dir, "none.TRN"));
            helmert.LatLngAltToENZ(Lat, Lng - 0.03, 108.05, out e, out n, out z);
            Assert.Equal((e, n), (eWest, nWest));
            cs = helmert;
            cs.LatLngAltToENZ(Lat, Lng, 108.05, out e, out n, out z);
            Assert.Equal(651409.903, e, 4.0);
            Assert.Equal(313177.270, n, 4.0);
            cs.ENZToLatLngAlt(e, n, z, out lat, out lng, out alt, "N");
            Assert.Equal(Lat, lat, 1e-6);
            Assert.Equal(Lng, lng, 1e-6);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void IrishGridUsesTheHelmertShiftToIreland1975AndConvertsBack()
        {
            var cs = new UKCoordSys();
            cs.SetCoordSystem("Ireland 1975", "");
            cs.LatLngAltToENZ(53.35, -6.26, 100, out double e, out double n, out double z);
            // PROJ with the EPSG parameters (rounded to 0.1 m) gives 315919.994 234694.104.
            Assert.Equal(315919.994, e, 0.2);
            Assert.Equal(234694.104, n, 0.2);
            cs.ENZToLatLngAlt(e, n, z, out double lat, out double lng, out double alt, "N");
            Assert.Equal(53.35, lat, 1e-6);
            Assert.Equal(-6.26, lng, 1e-6);
        }
    }
}
