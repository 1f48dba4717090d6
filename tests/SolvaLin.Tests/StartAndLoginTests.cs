/*
 * Drives the app through registration, the login modes and start-up with the Phone harness, which
 * starts the app from config values, runs text commands through Do and exposes the screen text,
 * the current activity and config values. TrackerServer answers the app's message requests: tests
 * pass its Url as TRACKERSERVER, then check the request it got and what the app shows. The remote
 * wipe test runs the device in a separate process, because the app ends its own process after the
 * wipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolvaLin.Tests
{
    public class StartAndLoginTests
    {
        [Fact]
        public void FirstRunRegistersTheCompanyAndOpensTheHomeScreen()
        {
            using var phone = new Phone();
            // A phone with no config starts on FirstLoadController.
            Assert.Contains("FirstLoadController", phone.Start());
            // The terms box is left unticked, so the first login tap is refused.
            phone.Do("tap companySpinner 1", "type txtUsername bob", "type txtEmailTo bob@example.com", "tap btnLogin");
            Assert.Contains("Please accept our terms and conditions", phone.Screen);
            phone.Do("press Okay", "tap cbTermsAndC", "tap btnLogin");

            Assert.Equal("MainController", phone.Activity);
            // Spinner entry 1 sets both the company and the ITM projection.
            Assert.Equal("Trial-Ireland", phone.Config("COMPANY"));
            Assert.Equal("ITM", phone.Config("PROJECTION"));
            Assert.Equal("bob", phone.Config("USERNAME"));
            // The app creates a six-character device ID.
            Assert.Equal(6, phone.Config("DEVICE").Length);
            Assert.Equal("bob@example.com", File.ReadAllText(Path.Combine(phone.DaldaRix, "Cache", "emailto.txt")));
            // A GPS fix is reported back with latitude and longitude to seven decimals.
            Assert.Contains("Lat 51.5007000 Lon -0.1246000", phone.Do("gps 51.5007 -0.1246 35 5"));
        }

        [Fact]
        public void RegistrationRefusesMissingFieldsAndTakesATypedCompany()
        {
            using var phone = new Phone();
            phone.Start();
            phone.Do("type txtUsername bob", "type txtEmailTo bob@example.com", "tap cbTermsAndC", "tap btnLogin");
            // Checks come in order, and a missing company is refused first.
            Assert.Contains("Please select a company name", phone.Screen);
            // Entry 2 asks for a typed company, so the empty name and device fields are refused
            // next.
            phone.Do("press Okay", "tap companySpinner 2", "tap btnLogin");
            Assert.Contains("All fields must be filled out before advancing", phone.Screen);
            phone.Do("press Okay", "type txtCompName Acme Surveys", "type txtDeviceID ''", "tap btnLogin");
            // An empty device ID is still refused, leaving the app on FirstLoadController.
            Assert.Equal("FirstLoadController", phone.Activity);
            phone.Do("press Okay", "type txtDeviceID D1", "tap btnLogin");

            Assert.Equal("MainController", phone.Activity);
            Assert.Equal("Acme Surveys", phone.Config("COMPANY"));
            // A typed company gets UKOSTN instead of ITM.
            Assert.Equal("UKOSTN", phone.Config("PROJECTION"));
        }

        [Fact]
        public void LoginSavesTheUserAndShowsTheHomeScreen()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=UKOSTN");
            string screen = phone.Start();
            // The screen text lists each view by id, type and value.
            Assert.Contains("txtCompany TextView \"Acme\"", screen);
            Assert.Contains("edtCurrentUser EditText \"bob\"", screen);
            Assert.Contains("All Rights Reserved", screen);
            phone.Do("type edtCurrentUser carol", "tap btnlogin");
            Assert.Equal("MainController", phone.Activity);
            // The name typed at login replaces the saved user in the config.
            Assert.Equal("carol", phone.Config("USERNAME"));
        }

        [Fact]
        public void ValidUsersAreChosenFromTheSpinner()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "VALIDUSERS=alice,bob,carol");
            string screen = phone.Start();
            // With VALIDUSERS set, the typed-name box is hidden and the spinner lists the names, *
            // marking the saved user as selected.
            Assert.Contains("edtCurrentUser EditText (gone)", screen);
            Assert.Contains("[alice | *bob | carol]", screen);
            // Spinner positions count from zero, so 2 is the third name.
            phone.Do("tap spnUsersList 2", "tap btnlogin");
            Assert.Equal("MainController", phone.Activity);
            Assert.Equal("carol", phone.Config("USERNAME"));

            // A saved user who is not in the list gets the first name.
            using var other = new Phone("COMPANY=Acme", "USERNAME=dave", "VALIDUSERS=alice");
            Assert.Contains("spnUsersList Spinner [*alice]", other.Start());
            // The first name is written to the config at start, before any login tap.
            Assert.Equal("alice", other.Config("USERNAME"));
        }

        [Fact]
        public void PinLoginRefusesAWrongPinAndTakesTheRightOne()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PINAUTH=PIN");
            phone.Start();
            // GeneratePIN takes the company and the user name.
            string pin = SolvaLin.Droid.LoadingController.GeneratePIN("Acme", "alice");
            // The saved user's PIN does not log in another user.
            string wrong = SolvaLin.Droid.LoadingController.GeneratePIN("Acme", "bob");
            // The PIN for the saved user is refused for the typed user, and the app stays on
            // LoadingController.
            phone.Do("type edtCurrentUser alice", "tap btnlogin", "type dialog " + wrong, "press Okay");
            Assert.Contains("Pin attempt failed", phone.Screen);
            Assert.Equal("LoadingController", phone.Activity);
            phone.Do("press Okay", "tap btnlogin", "type dialog " + pin, "press Okay");
            Assert.Equal("MainController", phone.Activity);
            Assert.Equal("alice", phone.Config("USERNAME"));
        }

        [Fact]
        public void AnNfcTagLogsTheUserInAndTheHomeScreenGreetsThem()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "NFCACTIVE=True");
            phone.Start();
            // The tag text alone logs the user in and the greeting is spoken, with no tap.
            string screen = phone.Do("nfc k-alice");
            Assert.Equal("MainController", phone.Activity);
            Assert.Equal("alice", phone.Config("USERNAME"));
            Assert.Contains("Speech: User alice verified", screen);
        }

        [Fact]
        public void RemoteMessagesAreShownFromTheTrackerServer()
        {
            using var server = new TrackerServer("{\"msgid\":\"Call the office|Job 12 moved\"}");
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "REMOTEWIPE=Yes", "TRACKERSERVER=" + server.Url);
            string screen = phone.Start();
            // At start the app asks the server for messages for its company and user.
            Assert.Equal("/Tracker/solvalinCheckForMsgs?sCompany=Acme&sUser=bob", server.LastRequest);
            // The msgid value is split at | and shown in one dialog with the parts joined by " /
            // ".
            Assert.Contains("[dialog] Messages: Call the office / Job 12 moved", screen);
            // A message other than the wipe word leaves the data folder in place.
            Assert.True(Directory.Exists(phone.DaldaRix));
        }

        [Fact]
        public void RemoteWipeDeletesTheDataFolder()
        {
            using var server = new TrackerServer("{\"msgid\":\"WIPEME\"}");
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "REMOTEWIPE=Yes", "TRACKERSERVER=" + server.Url);
            // The app ends its own process after the wipe, so the device runs as its own program here.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The device assembly is run with dotnet, given this phone's storage folder.
            foreach (var a in new[] { typeof(Device.Device).Assembly.Location, "--storage", phone.Storage }) start.ArgumentList.Add(a);
            using var p = Process.Start(start);
            p.StandardInput.Close();
            // Input is closed and output read to the end so the child does not wait on input or
            // block on a full pipe.
            p.StandardOutput.ReadToEnd();
            // Start, wipe and exit must finish within sixty seconds, with exit code 0.
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            Assert.False(Directory.Exists(phone.DaldaRix));
        }

        [Fact]
        public void StartUpPreparesTheFoldersAndInstallsTheAssets()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob", "PROJECTION=ITM");
            // A settings form with only a PROJECTION list is put in place before start.
            phone.Form("settingsa", "{FieldName:\"PROJECTION\",FieldType:\"List\",ListEntries:\"ITM\"}");
            phone.Start();
            foreach (var dir in new[] { "Cache", "MobileData", "Forms", "Outbox", "Resources", "OS Data", "Logs", "Legacy", "GlobalSync" })
                Assert.True(Directory.Exists(Path.Combine(phone.DaldaRix, dir)), dir);
            Assert.Equal(Path.Combine(phone.DaldaRix, "OS Data"), File.ReadAllText(Path.Combine(phone.DaldaRix, "Temp", "MapsLocation.txt")));
            Assert.StartsWith("OSi,", File.ReadAllText(Path.Combine(phone.DaldaRix, "MapManager.txt")));
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, "Resources", "OSTN02.TRN")));
            Assert.True(File.Exists(Path.Combine(phone.DaldaRix, ".nomedia")));
            // After start the settings form on disk includes VALIDUSERS.
            Assert.Contains("VALIDUSERS", File.ReadAllText(Path.Combine(phone.DaldaRix, "Forms", "settingsa.JSN")));
            // The gnssdirect Java package is registered, while its service Stub has no managed
            // type.
            Assert.True(Java.Interop.TypeManager.IsRegistered("com/brimeto/mcs/gnssdirect"));
            Assert.Null(Java.Interop.TypeManager.GetJavaToManagedType("com/brimeto/mcs/gnssdirect/IGNSSDirectService$Stub"));

            // A crash after start-up is logged for sending.
            string config = Path.Combine(phone.DaldaRix, "K-Config.txt");
            File.Delete(config);
            // A folder with the config file's name makes the next read of the config fail.
            Directory.CreateDirectory(config);
            Assert.Contains("FATAL EXCEPTION", phone.Do("tap btnlogin"));
            // The fatal log is written to the Outbox with the exception message.
            Assert.Contains("Message Exception", File.ReadAllText(Path.Combine(phone.DaldaRix, "Outbox", "FatalLog.txt")));
        }
    }

    /// <summary>A small HTTP server on 127.0.0.1 that answers every GET with one body.</summary>
    public sealed class TrackerServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public string Url { get; }
        public string LastRequest { get; private set; }

        public TrackerServer(string body)
        {
            // Port 0 lets the system pick a free port, which is read and released for HttpListener
            // to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The loop runs on a pool thread so the constructor returns once the listener has
            // started.
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks until a request arrives and throws once the listener
                        // is stopped, which the catch turns into the end of the loop.
                        var ctx = _listener.GetContext();
                        // Only the latest request's path and query are kept.
                        LastRequest = ctx.Request.RawUrl;
                        byte[] b = System.Text.Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                    catch { return; }
                }
            });
        }

        /// <summary>
        /// Stopping makes the pending GetContext throw, ending the background loop.
        /// </summary>
        public void Dispose() { _listener.Stop(); _listener.Close(); }
    }
}
