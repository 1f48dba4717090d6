using System;
using System.IO;
using System.Linq;
using SolvaLin.Droid.Class;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>The laser and the RD8K on the Bluetooth link, fed by the device's serial command.</summary>
    public class BluetoothTests : IDisposable
    {
        const string Shot = "serial $PLTIT,HV,10.00,M,45.0,D,30.0,D,11.55,M*hh";

        static Phone Laser() => new Phone("Laser 200X", new[] { "COMPANY=Acme", "USERNAME=bob", "MISCPORT=Laser" });

        static string Nema(Phone phone) => File.ReadAllText(Path.Combine(phone.DaldaRix, "Temp", "NEMA.txt"));

        // The link is held by the app's statics, which outlive one phone here: each test ends it.
        public void Dispose()
        {
            if (RD8KManager.RD8KManager.Busy) RD8KManager.RD8KManager.Busy = false;
            else Bluetooth_Connector.CloseConnection();
            // The last shot too, which would offset the next phone's first record.
            Bluetooth_Connector.ClearLaserData();
        }

        [Fact]
        public void ALaserShotOnTheHomeScreenIsShownKeptAndAsksForTheForm()
        {
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin", Shot);
            Assert.Contains("Toast: Bearing: 45.0 Distance: 11.55", phone.Screen);
            Assert.StartsWith("$PLTIT,HV,10.00,M,45.0,D,30.0,D,11.55,M*hh", Nema(phone));
            Assert.Equal("FormSelectionController", phone.Activity);
        }

        const string Form = "{FeatureType:\"Point\"},\r\n{FieldName:\"Note\",FieldType:\"Text\"},\r\n";

        [Fact]
        public void OneFormScreenAtATimeAndTheChosenFormOpens()
        {
            using var phone = Laser();
            Directory.CreateDirectory(Path.Combine(phone.DaldaRix, "Forms"));
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Forms", "Tree.JSN"), Form);
            phone.Start();
            phone.Do("tap btnlogin", Shot, Shot, "tap lstForms 0");
            Assert.Single(phone.Device.Printed, l => l.StartsWith("Result of FormSelectionController"));
            Assert.Contains("Result of FormSelectionController: Ok FormName=Tree", phone.Screen);
            Assert.Equal("DataEntryController", phone.Activity);
        }

        /// <summary>The map takes shots as nodes while it captures a point; its OK ends that.</summary>
        [Fact]
        public void AfterAPointIsTakenOnTheMapTheNextShotAsksForTheFormAgain()
        {
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin", "start MapControllerV2 MapType=1", "gps 52.1 -1.5 0 3", "tap bEnterPos", "tap btnOK", Shot);
            Assert.Equal("FormSelectionController", phone.Activity);
        }

        [Fact]
        public void AnRD8KLineOpensItsFormOrSaysTheFormIsMissing()
        {
            using var phone = new Phone("RD8KM 01", new[] { "COMPANY=Acme", "USERNAME=bob", "MISCPORT=RD8" });
            phone.Start();
            phone.Do("tap btnlogin", "serial RD8K,1.23,4.56");
            Assert.Contains("Toast: RD8K form doesn't exist", phone.Screen);
            Assert.Equal("RD8K,1.23,4.56", Nema(phone));

            File.WriteAllText(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), "RD8K.JSN"), Form);
            phone.Do("serial RD8K,7.89");
            Assert.Contains("Result of FormSelectionController: Ok FormName=RD8K", phone.Screen);
            Assert.Equal("DataEntryController", phone.Activity);
        }

        [Fact]
        public void ThreeShotsGiveTheOpeningsWidthHeightAndHeightToBase()
        {
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin");
            MyLaserCalculatedDataArgs last = null;
            EventHandler<MyLaserCalculatedDataArgs> handler = (s, e) => last = e;
            LaserData.MyLaserCalculatedDataEvent += handler;
            try
            {
                // As DataEntryController starts a measurement.
                Bluetooth_Connector.InitialiseBluetooh(phone.Device.Current, 2);
                // By hand: the first shot, level at bearing 5, fixes Hd = 10 and the base bearing.
                // Then 350 (across north: -15) at +45 and 20 (+15) at -10:
                //   width  = 10 tan 15 - 10 tan -15 = 2.6795 + 2.6795 = 5.359
                //   height = 10 tan 45 - 10 tan -10 = 10 + 1.7633    = 11.763, kept as HTB at shot 3.
                // A fourth shot at +60 raises the height to 17.321 + 1.763 = 19.084; HTB stays.
                phone.Do("serial $PLTIT,HV,10.00,M,5.0,D,0.0,D,10.00,M*hh",
                    "serial $PLTIT,HV,10.00,M,350.0,D,45.0,D,14.14,M*hh",
                    "serial $PLTIT,HV,5.00,M,20.0,D,-10.0,D,5.08,M*hh");
                Assert.Equal(new[] { 5.359, 11.763, 10, 11.763 }, new[] { last.dWidth, last.dHeight, last.dHd, last.dHTB }.Select(d => Math.Round(d, 3)));
                phone.Do("serial $PLTIT,HV,5.00,M,5.0,D,60.0,D,10.00,M*hh");
                Assert.Equal(new[] { 5.359, 19.084, 10, 11.763 }, new[] { last.dWidth, last.dHeight, last.dHd, last.dHTB }.Select(d => Math.Round(d, 3)));
            }
            finally
            {
                LaserData.MyLaserCalculatedDataEvent -= handler;
            }
        }
    }
}
