using System;
using System.IO;
using System.Linq;
using System.Threading;
using SolvaLin.Droid.Class;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>The laser and the RD8K on the Bluetooth link, fed by the device's serial command.</summary>
    public class BluetoothTests : IDisposable
    {
        const string Shot = "serial $PLTIT,HV,10.00,M,45.0,D,30.0,D,11.55,M*hh";

        static Phone Laser(string paired = "Laser 200X") => new Phone(paired, new[] { "COMPANY=Acme", "USERNAME=bob", "MISCPORT=Laser" });

        static Phone RD8K() => new Phone("RD8KM 01", new[] { "COMPANY=Acme", "USERNAME=bob", "MISCPORT=RD8" });

        static string Nema(Phone phone) => File.ReadAllText(Path.Combine(phone.DaldaRix, "Temp", "NEMA.txt"));

        // The link is held by the app's statics, which outlive one phone here: each test ends it.
        public void Dispose()
        {
            // Closing the RD8K's listening socket ends its accept loop, which then clears Busy.
            if (RD8KManager.RD8KManager.Busy)
            {
                RD8KManager.RD8KManager.CloseConnection(null);
                SpinWait.SpinUntil(() => !RD8KManager.RD8KManager.Busy, 5000);
            }
            else Bluetooth_Connector.CloseConnection();
            // The last shot too, which would offset the next phone's first record.
            Bluetooth_Connector.ClearLaserData();
        }

        // Node capture, which a map left open by any test keeps on, would take each shot as a node.
        public BluetoothTests() => Bluetooth_Connector.SetAddingNodes(false);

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

        /// <summary>A laser that is not paired yet is reported, and found once it is.</summary>
        [Fact]
        public void ALaserNotPairedIsToldAndFoundOnceItIs()
        {
            using (var unpaired = Laser("Other 100"))
            {
                unpaired.Start();
                unpaired.Do("tap btnlogin");
                Assert.Contains("Toast: Failed to connect to laser", unpaired.Screen);
            }
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin", Shot);
            Assert.Equal("FormSelectionController", phone.Activity);
        }

        /// <summary>Closing, as from two teardown paths, ends the link once and reports it closed.</summary>
        [Fact]
        public void AClosedLaserIsNotEnabledAndClosesTwice()
        {
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin");
            Assert.True(Bluetooth_Connector.IsEnabled());
            Bluetooth_Connector.CloseConnection();
            Bluetooth_Connector.CloseConnection();
            Assert.False(Bluetooth_Connector.IsEnabled());
        }

        /// <summary>On the map a shot is a node; a read with no whole sentence, or a zero distance, is none.</summary>
        [Theory]
        [InlineData("serial $PLTIT,HV,10.00,M,350.0")]
        [InlineData("serial $PLTIT,HV,0.00,M,45.0,D,30.0,D,0.00,M*hh")]
        public void OnTheMapOnlyAShotWithADistanceAddsANode(string read)
        {
            using var phone = Laser();
            phone.Start();
            phone.Do("tap btnlogin", "start MapControllerV2 MapType=1", "gps 52.1 -1.5 0 3", Shot);
            Assert.Contains("Toast: Node Added", phone.Screen);
            phone.Do(read);
            Assert.DoesNotContain("Node Added", phone.Screen);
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
            using var phone = RD8K();
            phone.Start();
            phone.Do("tap btnlogin", "serial RD8K,1.23,4.56");
            Assert.Contains("Toast: RD8K form doesn't exist", phone.Screen);
            Assert.Equal("RD8K,1.23,4.56", Nema(phone));

            File.WriteAllText(Path.Combine(SelteTia.SelteTia.GetFormsFolder(), "RD8K.JSN"), Form);
            phone.Do("serial RD8K,7.89");
            Assert.Contains("Result of FormSelectionController: Ok FormName=RD8K", phone.Screen);
            Assert.Equal("DataEntryController", phone.Activity);
        }

        /// <summary>Closing the RD8K stops its listening; the next return to the home screen listens again.</summary>
        [Fact]
        public void AClosedRD8KListensAgainOnTheNextScreen()
        {
            using var phone = RD8K();
            phone.Start();
            phone.Do("tap btnlogin");
            RD8KManager.RD8KManager.CloseConnection(null);
            Assert.True(SpinWait.SpinUntil(() => !RD8KManager.RD8KManager.Busy, 5000));
            Assert.StartsWith("! no app is connected", phone.Do("serial RD8K,1.23"));
            phone.Do("tap btnJobs", "back", "serial RD8K,4.56");
            Assert.Contains("Toast: RD8K form doesn't exist", phone.Screen);
        }

        /// <summary>A read without a whole sentence between the shots, such as half a split one, is no shot.</summary>
        [Theory]
        [InlineData(null)]
        [InlineData("serial $PLTIT,HV,10.00,M,350.0")]
        public void ThreeShotsGiveTheOpeningsWidthHeightAndHeightToBase(string between)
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
                phone.Do("serial $PLTIT,HV,10.00,M,5.0,D,0.0,D,10.00,M*hh");
                if (between != null) phone.Do(between);
                phone.Do("serial $PLTIT,HV,10.00,M,350.0,D,45.0,D,14.14,M*hh",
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
