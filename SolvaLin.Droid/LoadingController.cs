/*
 * Launcher activity that gates entry to the main screen. It first obtains storage, location and
 * camera permissions, then creates the app's folders, copies bundled asset files and reads the
 * saved company, user and device settings before showing a login screen. Login goes through the
 * login button (optionally behind a PIN derived from company and user), the logo on the MGIS
 * layout, or an NFC tag whose text carries the user name. These paths end in StartUp, mostly
 * through CheckUserUpdate, which stores USERNAME first; StartUp then opens MainController and
 * finishes this activity. InitPage waits until all five permissions are granted, and besides the
 * login screen it normalises some config values, records version and display density in shared
 * preferences, and can poll a tracker server for messages or a wipe command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Timers;

using Android;
using Android.App;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Widget;
using Android.Content;
using Android.Net.Wifi;
using Android.Views.InputMethods;
using PalmTree.Plugins.ExternalStorage;
using Trimble.Ssi.Core.Portable.Logging;
using AlertDialog = Android.App.AlertDialog;
using JE = Java.Lang.Exception;
using InputTypes = Android.Text.InputTypes;
using EditText = Android.Widget.EditText;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.Graphics;
using Android.Support.V4.App;
using Android.Views;
using Android.Util;
using System.Threading.Tasks;
using SelteTia;
using Android.Runtime;

namespace SolvaLin.Droid
{
	/// <summary>
	/// Launcher entry point; the intent filter also lets a browsable VIEW intent for one http host
	/// and path open this activity.
	/// </summary>
	[Activity(MainLauncher = true, Name="com.Daldarix.Solvalin.LoadingController", AlwaysRetainTaskState=true)] 
	[IntentFilter(new[] { Android.Content.Intent.ActionView },
	  Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
	  DataScheme = "http", DataHost = "www.this-so-does-not-exist.com", DataPath = "/something")]
	public class LoadingController : Activity
	{
		private PendingIntent pendingIntent;
		// These three are filled by ReadSettingsData from the config file; _sCompany is also half
		// of the PIN input checked in CheckPinAuthentication.
		string _sCompany = "";
		string _sCurrentUser = "";
		string _sDeviceID = "";
		// Selects the layout and branding InitPage uses, compared against the SolvaLin and MGIS
		// constants below; OnCreate resets it to SolvaLin.
		int iVersion = SolvaLin;
        // Confirmation text set after a successful NFC read and handed to MainController as the
        // SpeechVer extra; stays empty for other logins.
        string _sTextToSpeachVer = "";
        const int MGIS = 2;
		const int SolvaLin = 1;
		// Version string written to Version.preferences and passed to the job log in InitPage.
		const string VERSION = "V4.2.96";
		private EditText currentUser;
		// Poll timer for remote-wipe checks; created only when the first check does not wipe, and
		// torn down by DisableTimer.
		private System.Timers.Timer _timer;
		// True when config PINAUTH equals "PIN"; login then needs a matching PIN from PinLock
		// before StartUp runs.
		bool _bPinAuth = false;
        // True when config NFCACTIVE equals "True"; gates SetUpNFC and the foreground dispatch in
        // OnResume.
        bool _bNFCActive = false;
        NfcAdapter nfcAdapter;
		bool _bNFCAuth = false;
        // Created once in OnResume and reused, so each resume re-registers the same intent that
        // routes tags back to this activity.
        PendingIntent _pendingIntent;
        // Raw NDEF message text from the last successful tag read; only meaningful right after
        // TryAndReadTagAsync returns true.
        string _nfcData;
        // User-list spinner; null until InitPage looks it up, and only looked up for the non-MGIS
        // layout, so LoginUser checks for null.
        Spinner ValidUsers = null;
        // Checks all five runtime permissions up front; if any is missing the request is made and
        // InitPage waits for OnRequestPermissionsResult, otherwise the page is built straight
        // away. Error-log events are registered in either case.
        protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
            iVersion = SolvaLin;
            if (!CheckPermissionGranted(Manifest.Permission.ReadExternalStorage)
                || !CheckPermissionGranted(Manifest.Permission.WriteExternalStorage)
                || !CheckPermissionGranted(Manifest.Permission.AccessCoarseLocation)
                || !CheckPermissionGranted(Manifest.Permission.AccessFineLocation)
                || !CheckPermissionGranted(Manifest.Permission.Camera))
            {
                RequestLocationPermission();
            }
            else
            {
                InitPage();
            }
            global::SolvaLin.Droid.ErrorLog.RegisterEvents();
        }
        // Requests all five permissions together under request code 1, which
        // OnRequestPermissionsResult matches; ones already granted are still included in the
        // array.
        private void RequestLocationPermission()
        {
            if (!CheckPermissionGranted(Manifest.Permission.ReadExternalStorage)
                || !CheckPermissionGranted(Manifest.Permission.WriteExternalStorage)
                || !CheckPermissionGranted(Manifest.Permission.AccessCoarseLocation)
                || !CheckPermissionGranted(Manifest.Permission.AccessFineLocation)
                || !CheckPermissionGranted(Manifest.Permission.Camera))
            {
                ActivityCompat.RequestPermissions(this, new String[] { Manifest.Permission.WriteExternalStorage,
                                                                   Manifest.Permission.ReadExternalStorage,
                                                                   Manifest.Permission.AccessFineLocation,
                                                                   Manifest.Permission.AccessCoarseLocation,
                                                                   Manifest.Permission.Camera}, 1);
            }
        }

        // Exported to Java so the Java side can call it by name; returns true only when that one
        // permission is granted.
        [Java.Interop.Export()]
        public bool CheckPermissionGranted(String Permissions)
        {
            if (ContextCompat.CheckSelfPermission(this, Permissions) != (int)Permission.Granted)
            {
                return false;
            }
            return true;
        }

        // Builds the page only when request code 1 returns exactly five results and every one is
        // Granted; a partial grant or a cancelled request (empty result array) leaves the activity
        // without any layout.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == 1)
            {
                if (grantResults.Length == 5 && grantResults[0] == Permission.Granted
                                    && grantResults[1] == Permission.Granted
                                    && grantResults[2] == Permission.Granted
                                    && grantResults[3] == Permission.Granted
                                    && grantResults[4] == Permission.Granted)
                {
                    InitPage();
                }
            }
        }
        // Runs in a fixed order: the maps-location file and folder tree must exist before assets
        // are copied into them, and config flags are read before any layout choice. A missing
        // COMPANY setting on the SolvaLin build hands off to FirstLoadController and finishes this
        // activity before anything is shown.
        private void InitPage()
        {
            SetOSMapsLocation();
            createFolderStructure();
            if (SelteTia.SelteTia.GetConfigSetting("NFCACTIVE") == "True")
            {
                _bNFCActive = true;
            }
            // Logs the current job name from Job.preferences (empty if none is saved) together
            // with VERSION.
            SelteTia.SelteTia.LogJFLData(GetSharedPreferences("Job.preferences", Android.Content.FileCreationMode.Private).GetString("CurrentJob", ""), VERSION);
            if (SelteTia.SelteTia.GetConfigSetting("PINAUTH") == "PIN")
            {
                _bPinAuth = true;
            }
            if (SelteTia.SelteTia.GetConfigSetting("COMPANY") == "" && iVersion == SolvaLin)
            {
                StartActivity(typeof(FirstLoadController));
                Finish();
                return;
            }
            // Copies bundled asset files into the app folders, so it needs createFolderStructure
            // to have run first.
            InstallAssetFiles(this.Assets);
            // MGIS build: without PIN auth StartUp is called before the layout is set, so
            // MainController is launched right away; with PIN auth the PIN dialog opens over the
            // loader2 layout.
            if (iVersion == MGIS)
                {
                if (!_bPinAuth)
                {
                    StartUp();
                }
                SetContentView(Resource.Layout.loader2);
                TextView versionText2 = FindViewById<TextView>(Resource.Id.versionText2);
                versionText2.Text = _sDeviceID;
                if (_bPinAuth)
                {
                    PinLock();
                }
            }
            else
            {
                // SolvaLin build: the login button leads to the PIN dialog or straight to
                // CheckUserUpdate, depending on PINAUTH.
                SetContentView(Resource.Layout.loader);
                Button btnLogin = FindViewById<Button>(Resource.Id.btnlogin);
                TextView textView = FindViewById<TextView>(Resource.Id.copyright);
                textView.Text = "© " + DateTime.Now.Year.ToString() + " K-Matic All Rights Reserved";
                if (!_bNFCAuth)
                {
                    btnLogin.Click += delegate

                    {
                        if (_bPinAuth)
                        {
                            PinLock();
                        }
                        else
                        {
                            CheckUserUpdate();
                        }
                    };
                }
                else
                {
                    btnLogin.SetTextColor(Android.Graphics.Color.White);
                    btnLogin.Text = "Login with NFC";
                    btnLogin.Enabled = false;
                }
            }

            // Loads company, user and device ID from the config file into the fields used below
            // and by the PIN check.
            ReadSettingsData();
            currentUser = FindViewById<EditText>(Resource.Id.edtCurrentUser);
            if (!_bNFCAuth)
            {
                currentUser.Text = _sCurrentUser;
            }
            TextView company = FindViewById<TextView>(Resource.Id.txtCompany);
            if (currentUser != null)
            {
                company.Text = _sCompany;
            }
            // When VALIDUSERS holds a comma-separated list, the free-text user box is swapped for
            // a spinner, e.g. "u1,u2" gives two entries. The stored USERNAME is preselected if it
            // is in the list (exact, case-sensitive match), otherwise the first entry; nothing is
            // preselected when USERNAME is empty.
            if (iVersion != MGIS) {
                ValidUsers = FindViewById<Spinner>(Resource.Id.spnUsersList);
                string sValidUsers = SelteTia.SelteTia.GetConfigSetting("VALIDUSERS");
                if (sValidUsers != "")
                {
                    currentUser.Visibility = ViewStates.Gone;
                    ValidUsers.Visibility = ViewStates.Visible;

                    String[] sListValidUsers = sValidUsers.Split(',');
                    ArrayAdapter<string> validusersAdapter = new ArrayAdapter<string>(this, Resource.Layout.spinnerlayout,sListValidUsers.ToList());
                    ValidUsers.Adapter = validusersAdapter;
                    ValidUsers.ItemSelected += CoordSpinner_ItemSelected;
                    string sCurrentValidUser = SelteTia.SelteTia.GetConfigSetting("USERNAME");
                    if (sCurrentValidUser != "") {
                        int iCurrentval = Array.IndexOf(sListValidUsers, sCurrentValidUser);
                        if (iCurrentval > -1)
                        {
                            ValidUsers.SetSelection(iCurrentval);
                        }
                        else
                        {
                            ValidUsers.SetSelection(0);
                        }
                    }
                }
            }

            // Records the build variant number and version string in Version.preferences.
            ISharedPreferencesEditor pEditor = GetSharedPreferences("Version.preferences", FileCreationMode.Private).Edit();
            pEditor.PutInt("Version", iVersion);
            pEditor.PutString("VersionNumber", VERSION);
            pEditor.Commit();
            ImageView splashLogo = FindViewById<ImageView>(Resource.Id.splashLogo);
            if (iVersion == SolvaLin)
            {
                splashLogo.SetImageResource(Resource.Drawable.Daldarix_Logo_White_BK_colour);
            }
            else if (iVersion == MGIS)
            {
                splashLogo.SetImageResource(Resource.Drawable.mgis_logo);
                // On the MGIS layout the logo itself acts as the login control.
                splashLogo.Click += delegate
                    {
                        if (_bPinAuth)
                        {
                            PinLock();
                        } else {
                            StartUp();
                        }
                    };
            }
            // A file named after COMPANY with a .png extension in the KMT folder replaces the
            // default logo.
            CheckCompanyLogo(splashLogo);
            // Density is the dp-to-pixel scale factor (1.0 at 160 dpi), stored in
            // DensityMetrics.preferences.
            float _DispDensity = this.Resources.DisplayMetrics.Density;
            ISharedPreferencesEditor globalEditor = this.GetSharedPreferences("DensityMetrics.preferences", Android.Content.FileCreationMode.Private).Edit();
            globalEditor.PutFloat("Density", _DispDensity);
            globalEditor.Commit();
            ResetFixType();
            // Async void call: InitPage continues without waiting for the network check.
            CheckForRemoteWipe();
            if (_bNFCActive)
            {
                SetUpNFC();
            }
            CheckConfigSettings();
            // MGIS without PIN has already started MainController, so the login controls are
            // hidden and the login area turned black.
            if (iVersion == MGIS && !_bPinAuth)
            {
                (FindViewById<LinearLayout>(Resource.Id.customerSettings)).Visibility = ViewStates.Invisible;
                (FindViewById<LinearLayout>(Resource.Id.btnLayout)).Visibility = ViewStates.Invisible;
                (FindViewById<LinearLayout>(Resource.Id.copyrightLayout)).Visibility = ViewStates.Invisible;
                (FindViewById<LinearLayout>(Resource.Id.loginSpace)).SetBackgroundColor(Color.Black);
            }
        }

        // Keeps USERNAME in config in step with the spinner, so the choice survives restarts and
        // LoginUser and the PIN check see the same user.
        private void CoordSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            Spinner spinner = (Spinner)sender;
            ValidUsers.SetSelection(e.Position);
            _sCurrentUser = (string)ValidUsers.SelectedItem;
            SelteTia.SelteTia.SetConfigSetting("USERNAME", _sCurrentUser);
        }

        // Swaps in the company bitmap and turns the logo and its surrounding layout white; the
        // default logo stays when no file exists.
        private void CheckCompanyLogo(ImageView logo)
        {
            string fileName = SelteTia.SelteTia.GetKMTFolder() + "/" + SelteTia.SelteTia.GetConfigSetting("COMPANY") + ".png";
            if (System.IO.File.Exists(fileName))
            {
                Bitmap bitmap = BitmapFactory.DecodeFile(fileName);
                logo.SetImageBitmap(bitmap);
                logo.SetBackgroundColor(Color.White);                
                (FindViewById<LinearLayout>(Resource.Id.loginLogo)).SetBackgroundColor(Color.White);
            }
        }

        // Normalises TRACKERSERVER: a value containing "//80" or equal to the full add-asset
        // endpoint is replaced with the base server address, and other values are left untouched.
        // SENDPHOTOSIZE defaults to "4000" only when unset; an existing value is kept as is.
        private void CheckConfigSettings() {
            //Check TrackingServer
            string sTrackerServer = SelteTia.SelteTia.GetConfigSetting("TRACKERSERVER");
            if (sTrackerServer.Contains("//80"))
            {
                sTrackerServer = "https://portal.example";
                SelteTia.SelteTia.SetConfigSetting("TRACKERSERVER", sTrackerServer);                
            }
            else if (sTrackerServer == "https://portal.example/tracker/addassetmobile")
            {
                sTrackerServer = "https://portal.example";
                SelteTia.SelteTia.SetConfigSetting("TRACKERSERVER", sTrackerServer);
            }
            sTrackerServer = "https://portal.example/tracker/addassetmobile";
            //Check SendPhotoSize setting
            string iSendPhotoSize = SelteTia.SelteTia.GetConfigSetting("SENDPHOTOSIZE");
            if(iSendPhotoSize == "")
            {
                iSendPhotoSize = "4000";
                SelteTia.SelteTia.SetConfigSetting("SENDPHOTOSIZE", iSendPhotoSize);
            }
        }

        // Looks up the device's NFC adapter. With no NFC hardware nfcAdapter stays null, which
        // OnResume checks; a disabled adapter is still stored and only logged.
        private void SetUpNFC()
        {
            nfcAdapter = NfcAdapter.GetDefaultAdapter(this);
            if (nfcAdapter == null)
            {
                Console.WriteLine("NFC is not available.");
                return;
            }

            if (!nfcAdapter.IsEnabled)
            {
                Console.WriteLine("NFC is disabled.");
                return;
            }
        }

        // The pending intent reopens this same activity with SingleTop, so a discovered tag is
        // delivered to OnNewIntent instead of starting a second instance.
        protected override void OnResume()
        {
            base.OnResume();
            if (_bNFCActive)
            {
                if (_pendingIntent == null)
                {
                    _pendingIntent = PendingIntent.GetActivity(this, 0, new Intent(this, this.Class).AddFlags(ActivityFlags.SingleTop), 0);
                }
                // Android ends foreground dispatch when the activity pauses, so each resume asks for it again.
                var filter = new IntentFilter(NfcAdapter.ActionTagDiscovered);
                var techList = new[] {"android.nfc.tech.NfcA", "android.nfc.tech.IsoDep"};
                if (nfcAdapter != null)
                {
                    nfcAdapter.EnableForegroundDispatch(this, _pendingIntent, new[] { filter }, new[] { techList });
                }
            }
        }

        // Handles tags from foreground dispatch; intents without a tag are ignored. The message
        // text is lower-cased and split on "k-", and the user name is the piece after the first
        // marker, e.g. text ending "xk-abc " splits into "x" and "abc ", giving user "abc" after
        // trimming. Text with no marker, or nothing after it, is ignored, and a second marker cuts
        // the name short.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            var tag = intent.GetParcelableExtra(NfcAdapter.ExtraTag) as Tag;
            if (tag == null)
            {
                return;
            }
            if (TryAndReadTagAsync(tag))
            {
                string[] sNFCdata = _nfcData.ToLower().Split(new string[]{ "k-" }, StringSplitOptions.None);
                if (sNFCdata.Length >= 2)
                {
                    if (sNFCdata[1] != "")
                    {
                        try
                        {
                            // Set before login so StartMainController can forward the confirmation
                            // text to MainController.
                            _sTextToSpeachVer = "User " + sNFCdata[1] + " verified";
                        }
                        catch(Exception e)
                        {
                            SelteTia.SelteTia.WriteToDebug(e.Message);
                        }
                        CheckUserUpdate(sNFCdata[1].Trim());
                    }
                }
            }
        }

        // Returns true and fills _nfcData when the tag supports NDEF and its message reads;
        // non-NDEF tags and any exception during connect or read give false. The decoded bytes are
        // the whole serialized message, record header included, which is why OnNewIntent searches
        // for a marker. Close runs in every case through finally.
        private bool TryAndReadTagAsync(Tag tag)
        {
            Ndef ndef = Ndef.Get(tag);
            if (ndef != null)
            {
                try
                {
                    ndef.Connect();
                    _nfcData = Encoding.UTF8.GetString(ndef.NdefMessage.ToByteArray());
                    return true;
                }
                catch (Exception e)
                {
                }
                finally
                {
                    ndef.Close();
                }
            }
            return false;
        }

        // Resets the correction-data count to "0 bytes" and clears the solution text in
        // Location.preferences, so values left from a previous run are not shown.
        private void ResetFixType()
        {
            ISharedPreferences prefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);
            ISharedPreferencesEditor editor = prefs.Edit();
            editor.PutString("CorrectionData", string.Format("{0} bytes", 0));
            editor.PutString("Solution", "");
            editor.Commit();
        }

        // Runs only when REMOTEWIPE is "Yes". If the first check does not wipe, a timer rechecks
        // every 1.8e6 ms (30 minutes); System.Timers.Timer repeats by default and raises Elapsed
        // on a pool thread, which is why RemoteWipe shows dialogs through RunOnUiThread.
        private async void CheckForRemoteWipe()
        {
            if (SelteTia.SelteTia.GetConfigSetting("REMOTEWIPE") == "Yes")
            {
                bool bDeleted = await RemoteWipe();
                if(bDeleted == false)
                {
                    _timer = new System.Timers.Timer(1.8e+6);
                    _timer.Elapsed += HandleElapsedEventHandler;
                    _timer.Enabled = true;
                    GC.KeepAlive(_timer);
                }
            }
        }
        // Disposes the poll timer so no further checks fire; a null timer is handled and the field
        // is cleared either way.
        private void DisableTimer()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
            _timer = null;
            GC.Collect();
        }
        // Queries the tracker server with company and user as query parameters and reads the msgid
        // field of the JSON reply. A value containing WIPEME deletes the whole KMT folder tree,
        // stops polling, finishes this activity and those below it in the task, and exits the
        // process. Any other non-empty value is shown in a dialog with each '|' turned into a line
        // break, unless it contains "No Msgs". Returns false for messages, an empty field or any
        // network error.
        private async Task<bool> RemoteWipe()
        {
            string sWipeURL = "";
            sWipeURL += SelteTia.SelteTia.GetConfigSetting("TRACKERSERVER");
            sWipeURL += "/Tracker/solvalinCheckForMsgs?sCompany=";
            sWipeURL += SelteTia.SelteTia.GetConfigSetting("COMPANY");
            sWipeURL += "&sUser=";
            sWipeURL += SelteTia.SelteTia.GetConfigSetting("USERNAME");

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    var responseWipe = await client.GetStringAsync(sWipeURL);
                    string responseString = SelteTia.SelteTia.ExtractJSONfield("\"msgid\"", responseWipe);
                    if (responseString != "")
                    {
                        if (responseString.Contains("WIPEME"))
                        {
                            Directory.Delete(SelteTia.SelteTia.GetKMTFolder(), true);
                            DisableTimer();
                            FinishAffinity();
                            System.Environment.Exit(0);
                            return true;
                        }
                        else
                        {
                            responseString = responseString.Replace("|", System.Environment.NewLine);
                            if (!responseString.Contains("No Msgs"))
                            {
                                var alert = new Android.App.AlertDialog.Builder(this);
                                alert.SetTitle("Messages");
                                alert.SetMessage(responseString);
                                alert.SetPositiveButton("Okay", (senderAlert, args) =>
                                {
                                });
                                RunOnUiThread(() => { alert.Show(); });
                            }
                            return false;
                        }
                    }
                    return false;
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }
        }
        // Starts a new check on each tick without awaiting it; results are handled inside
        // RemoteWipe.
        private void HandleElapsedEventHandler(Object sender, ElapsedEventArgs e)
        {
            var t = RemoteWipe();
        }
        private void CurrentUser_OnCommitCompletion(Android.Views.InputMethods.CompletionInfo obj)
        {
            HideSoftKeyboard(currentUser);
        }

        // Hides the keyboard for the given field and keeps it hidden for this window afterwards.
        private void HideSoftKeyboard(EditText input)
        {
            InputMethodManager imm = (InputMethodManager)GetSystemService(Android.Content.Context.InputMethodService);
            imm.HideSoftInputFromWindow(input.WindowToken, 0);
            Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysHidden);
        }
        // Stores the chosen user as USERNAME and starts the app: a non-empty argument (the NFC
        // user) wins, otherwise LoginUser reads the screen. A whitespace-only argument still
        // counts as non-empty and becomes an empty user after Trim.
        protected void CheckUserUpdate(string sUserParam = "")
        {
            string sUsername = "";
            if (sUserParam != "")
            {
                sUsername = sUserParam.Trim();
            }
            else
            {
                sUsername = LoginUser();
            }
            SelteTia.SelteTia.SetConfigSetting("USERNAME", sUsername.Trim());
            // StartUp is not awaited; it finishes this activity once MainController starts.
            StartUp();
        }
        // Reads the spinner when it is visible, otherwise the text box. The spinner is only looked
        // up on the non-MGIS layout, so on MGIS the text box value is used.
        protected string LoginUser()
        {
            string sUsername = "";
            if (ValidUsers != null)
            {
                if (ValidUsers.Visibility == ViewStates.Visible)
                {
                    sUsername = (string)ValidUsers.SelectedItem;
                }
                else if (currentUser != null)
                {
                    sUsername = currentUser.Text;
                }
            }
            else
            {
                sUsername = currentUser.Text;
            }
            return sUsername;
        }
        // Writes the map data folder to MapsLocation.txt in the temp folder, which is created
        // first because WriteAllText does not create directories. With MAPSLOCATION "External" and
        // a card present, the app-specific files segment is removed from the card path so the
        // folder sits at the card root; otherwise it lies under the KMT folder.
        protected void SetOSMapsLocation()
        {
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetTempFolder());
            string sOSLocation = SelteTia.SelteTia.GetConfigSetting("MAPSLOCATION");
            string sDevicePath = "";
            if (sOSLocation == "External")
            {
                if (SDMounted())
                {
                    sDevicePath = TestExternalSd.StorageClasses.ExternalSdCardInfo.Path + "/OS Data";
                    sDevicePath = sDevicePath.Replace("Android/data/com.daldarix.solvalin/files/", "");
                }
                else {
                    sDevicePath = SelteTia.SelteTia.GetKMTFolder() + "/OS Data";
                }
            }
            else
            {
                sDevicePath = SelteTia.SelteTia.GetKMTFolder() + "/OS Data";
            }
            System.IO.File.WriteAllText(SelteTia.SelteTia.GetTempFolder() + "/MapsLocation.txt", sDevicePath);
        }
        // Same choice as SetOSMapsLocation but records the base directory itself, without the "/OS
        // Data" suffix, in ExternalDir.txt.
        protected void SetExternalDir()
        {
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetTempFolder());
            string sOSLocation = SelteTia.SelteTia.GetConfigSetting("MAPSLOCATION");
            string sDevicePath = "";
            if (sOSLocation == "External")
            {
                if (SDMounted())
                {
                    sDevicePath = TestExternalSd.StorageClasses.ExternalSdCardInfo.Path;
                    sDevicePath = sDevicePath.Replace("Android/data/com.daldarix.solvalin/files/", "");
                }
                else
                {
                    sDevicePath = SelteTia.SelteTia.GetKMTFolder();
                }
            }
            else
            {
                sDevicePath = SelteTia.SelteTia.GetKMTFolder();
            }
            System.IO.File.WriteAllText(SelteTia.SelteTia.GetTempFolder() + "/ExternalDir.txt", sDevicePath);
        }

        public static bool SDMounted()
        {
            if (TestExternalSd.StorageClasses.ExternalSdCardInfo.ExternalSdCardExists)
            {
                return true;
            }
            return false;
        }
        // A COMPANY containing one particular name (compared lower-cased) forces live-dig, a
        // 1-minute tracking interval and fixed tracker and media servers before anything else
        // runs. The location service is started before MainController opens.
        protected async Task StartUp()
        {
            if (SelteTia.SelteTia.GetConfigSetting("COMPANY").ToLower().Contains("valtavia"))
            {
                SelteTia.SelteTia.SetConfigSetting("LIVEDIG", "Yes");
                SelteTia.SelteTia.SetConfigSetting("TRACKINT", "1 mins");
                SelteTia.SelteTia.SetConfigSetting("TRACKERSERVER", "https://portal.example");
                SelteTia.SelteTia.SetConfigSetting("MEDIASERVER", "https://store.example/admin/asset");
            }
            LocationServiceHandler.StartLocationService();
            String responseString = "";  
            if (responseString != "")
            {
                if(responseString != VERSION)
                {
                    var alert = new Android.App.AlertDialog.Builder(this);
                    alert.SetTitle("K-Mobile is out of date");
                    alert.SetPositiveButton("Download New Version", (senderAlert, args) =>
                    {
                        Android.Net.Uri uri = Android.Net.Uri.Parse("http://downloads.example/apps/androidalpha/com.daldarix.solvalin.apk");
                        Intent intent = new Intent(Intent.ActionView, uri);
                        this.StartActivity(intent);
                    });
                    alert.SetNegativeButton("Continue", (senderAlert, args) =>
                    {
                        StartMainController();
                    });
                    RunOnUiThread(() => { alert.Show(); });
                }
                else
                {
                    StartMainController();
                }
            }
            else
            {
                StartMainController();
            }

        }

        // Passes the NFC confirmation text on, sets the slide animation, opens MainController and
        // finishes this activity so Back does not return to the login screen.
        private void StartMainController()
        {
            Intent j = new Intent(this, typeof(MainController));
            j.PutExtra("SpeechVer",_sTextToSpeachVer);
            OverridePendingTransition(Resource.Animation.slide_in_left, Resource.Animation.slide_out_left);
            StartActivity(j);
            Finish();

        }

        // Fetches a version string; network errors are only logged and give an empty string.
        private async Task<String> CheckForUpdates()
        {
            HttpClient client = new HttpClient();
            String response = "";
            try
            {
                response = await client.GetStringAsync("http://downloads.example/apps/androidalpha/version.txt");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return response;
        }

        // Copies each bundled root asset into its app folder by extension. Most files are only
        // written when missing, so local edits survive reinstalls; the .JSN settings form and .TRN
        // files are instead refreshed when the bundled copy is larger.
        private  void InstallAssetFiles(Android.Content.Res.AssetManager assets)
        {
            byte[] bytes = null;
            string[] files = Android.App.Application.Context.Assets.List("");
            int size = files.Count();

            for (int i = 0; i < size; i++)
            {
                // Only four extensions are installed, and the case-sensitive EndsWith skips e.g.
                // ".TXT". The name is split on '.', taking piece 0 as base and piece 1 as
                // extension: ".nomedia" gives "" and "nomedia", while "a.b.txt" gives extension
                // "b", which matches no case and is skipped.
                if ((files[i].EndsWith(".txt") || files[i].EndsWith(".JSN") || files[i].EndsWith(".TRN") || files[i].EndsWith(".nomedia")))
                {
                    using (StreamReader inputStream = new StreamReader(assets.Open(files[i])))
                    {
                        string[] fileNameExt = files[i].Split('.');
                        using (var ms = new MemoryStream())
                        {
                            inputStream.BaseStream.CopyTo(ms);

                            bytes = ms.ToArray();
                        }
                        string text = Encoding.UTF8.GetString(bytes);
                        string sExportPath = "";
                        switch (fileNameExt[1])
                        {
                            // Map manager files depend on the projection: MapManagerITM is
                            // installed as MapManager.txt only when PROJECTION is ITM, and
                            // MapManager.txt only when it is UKOSTN, so at most one lands in the
                            // KMT folder. Other .txt assets are copied only if absent.
                            case "txt":
                                if (fileNameExt[0] == "MapManagerITM")
                                {
                                    if (SelteTia.SelteTia.GetConfigSetting("PROJECTION") != "ITM")
                                    {
                                        continue;
                                    }
                                    sExportPath = SelteTia.SelteTia.GetKMTFolder() + "/" + "MapManager" + "." + fileNameExt[1];
                                    if (System.IO.File.Exists(sExportPath))
                                    {
                                        continue;
                                    }
                                    System.IO.File.WriteAllBytes(sExportPath, bytes);
                                    continue;
                                }
                                else if (fileNameExt[0] == "MapManager")
                                {
                                    if (SelteTia.SelteTia.GetConfigSetting("PROJECTION") != "UKOSTN")
                                    {
                                        continue;
                                    }
                                    sExportPath = SelteTia.SelteTia.GetKMTFolder() + "/" + fileNameExt[0] + "." + fileNameExt[1];
                                    if (System.IO.File.Exists(sExportPath))
                                    {
                                        continue;
                                    }
                                    System.IO.File.WriteAllBytes(sExportPath, bytes);
                                    continue;
                                }
                                sExportPath = SelteTia.SelteTia.GetKMTFolder() + "/" + fileNameExt[0] + "." + fileNameExt[1];
                                if (System.IO.File.Exists(sExportPath))
                                {
                                    continue;
                                }
                                System.IO.File.WriteAllBytes(sExportPath, bytes);
                                break;
                            // Forms go to the forms folder without overwriting, except
                            // settingsa.JSN, which is replaced when the bundled copy has more
                            // bytes than the installed one, e.g. 5200 bundled bytes replace a
                            // 5000-byte file but not a 6000-byte one.
                            case "JSN":
                                sExportPath = SelteTia.SelteTia.GetFormsFolder() + "/" + fileNameExt[0] + "." + fileNameExt[1];
                                if (sExportPath.Contains("settingsa.JSN"))
                                {
                                    if (System.IO.File.Exists(sExportPath))
                                    {
                                        long lConfigLength = SelteTia.SelteTia.GetFileLength(SelteTia.SelteTia.GetFormsFolder() + "/settingsa.JSN");
                                        if (bytes.Length > lConfigLength)
                                        {
                                            System.IO.File.WriteAllBytes(sExportPath, bytes);
                                        }
                                    }
                                    else
                                    {
                                        System.IO.File.WriteAllBytes(sExportPath, bytes);
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (System.IO.File.Exists(sExportPath))
                                    {
                                        continue;
                                    }
                                    System.IO.File.WriteAllBytes(sExportPath, bytes);
                                }
                                break;
                            // Same size rule for .TRN files in the resources folder: a missing
                            // file is written, and an existing one is replaced only when the
                            // bundled copy has more bytes.
                            case "TRN":
                                sExportPath = SelteTia.SelteTia.GetResourcesFolder() + "/" + fileNameExt[0] + "." + fileNameExt[1];
                                if (!System.IO.File.Exists(sExportPath))
                                {
                                    System.IO.File.WriteAllBytes(sExportPath, bytes);
                                    continue;
                                }
                                else
                                {
                                    Int64 lFileSize = SelteTia.SelteTia.GetFileLength(SelteTia.SelteTia.GetResourcesFolder() + "/"  + fileNameExt[0] + "." + fileNameExt[1]);
                                    if (bytes.Length <= lFileSize)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        System.IO.File.WriteAllBytes(sExportPath, bytes);
                                        continue;
                                    }
                                }
                            // Creates an empty marker file; the asset's contents are not copied.
                            case "nomedia":
                                sExportPath = SelteTia.SelteTia.GetKMTFolder() + "/" + fileNameExt[0] + "." + fileNameExt[1];
                                if (!System.IO.File.Exists(sExportPath))
                                {
                                    System.IO.File.Create(sExportPath).Dispose();
                                }
                                continue;
                        }
                    }
                }
            }
            // Makes sure the KMT folder has a .nomedia marker, which keeps the Android media
            // scanner out of it, even when no such asset is bundled.
            if (!System.IO.File.Exists(SelteTia.SelteTia.GetKMTFolder() + "/" + ".nomedia"))
            {
                System.IO.File.Create(SelteTia.SelteTia.GetKMTFolder() + "/" + ".nomedia").Dispose();
            }

        }

        // Scans the config file line by line and pulls COMPANY, USERNAME and DEVICE from whichever
        // lines contain them; a later non-empty match overwrites an earlier one, and a key never
        // found leaves its field unchanged.
        protected  void ReadSettingsData()
        {
                StreamReader sr = new StreamReader(SelteTia.SelteTia.GetConfigFile());
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string sCompany = SelteTia.SelteTia.ExtractJSONfield("COMPANY", line);
                    if (sCompany != "")
                    {
                        _sCompany = sCompany;
                    }
                    string sUserName = SelteTia.SelteTia.ExtractJSONfield("USERNAME", line);
                    if (sUserName != "")
                    {
                        _sCurrentUser = sUserName;
                    }
                    string sDeviceID = SelteTia.SelteTia.ExtractJSONfield("DEVICE", line);
                    if (sDeviceID != "")
                    {
                        _sDeviceID = sDeviceID;
                    }
                }
                sr.Close();
        }

        // Directory.CreateDirectory also creates missing parents and does nothing for folders that
        // already exist, so this can run on every start.
        private void createFolderStructure()
        {
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetKMTFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetCacheFolder(false));
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetMobileDataFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetFormsFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetOutBoxFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetResourcesFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetOSFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetLogFolder());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetLegacy());
            System.IO.Directory.CreateDirectory(SelteTia.SelteTia.GetGlobalSync());
        }

        // Shows a numeric PIN prompt and forces the soft keyboard open. Tapping Okay closes the
        // dialog and checks the entry; after a wrong PIN a failure notice appears and the prompt
        // has to be opened again from the login control.
        public void PinLock()
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(this);
            alert.SetTitle("Please enter your pin");
            InputMethodManager imm = (InputMethodManager)GetSystemService(Android.Content.Context.InputMethodService);
            var input = new EditText(this);
            input.Focusable = true;
            if (input.RequestFocus())
            {
                input.InputType = InputTypes.ClassNumber;
                imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
            }
            alert.SetView(input);
            alert.SetPositiveButton("Okay", (senderAlert, args) =>
            {
                string pin = input.Text.Trim();
                CheckPinAuthentication(pin, alert, imm, input);
            });
            RunOnUiThread(() => { alert.Show(); });
        }

        // The expected PIN comes from the company read from config and the user currently on
        // screen, so changing the selected user changes the required PIN. On a match the keyboard
        // is hidden and login continues through CheckUserUpdate, which reads the same user again.
        private void CheckPinAuthentication(string pin, AlertDialog.Builder alert, InputMethodManager imm, EditText input)
        {
            if (pin != GeneratePIN(_sCompany, LoginUser().Trim()))
            {
                AlertDialog.Builder alertpin = new AlertDialog.Builder(this);
                alertpin.SetTitle("Pin attempt failed");
                alertpin.SetPositiveButton("Okay", (senderAlert, args) =>
                {
                });
                RunOnUiThread(() => { alertpin.Show(); });
                return;
            }
            input.ClearFocus();
            imm.HideSoftInputFromWindow(input.WindowToken, 0);
            Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysHidden);
            alert.Dispose();
            CheckUserUpdate();
        }

        // Deterministic four-digit PIN from user and company: start at 1010, add each character's
        // first UTF-8 byte times a weight cycling 2,3,4,5,6, then reduce. Example: user "a",
        // company "b" gives phrase "k-ab" with bytes 107, 45, 97, 98 and weights 2 to 5:
        // 1010+214+135+388+490 = 2237, returned as "2237".
        public static string GeneratePIN(string sCompany, string sUser)
        {
            long lPin = 1010;
            string sPhrase = "K-" + sUser + sCompany;
            sPhrase = sPhrase.ToLower();
            for (int r = 0; r <= sPhrase.Length - 1; r++)
            {
                int iMultiplier = (r % 5) + 2;
                string sAscii = sPhrase.Substring(r, 1);
                byte[] ASCIIValues = Encoding.UTF8.GetBytes(sAscii);
                lPin = lPin + (iMultiplier * ASCIIValues[0]);
            }
            // The total is at least 1010 before this loop, and each subtraction from a value above
            // 9999 leaves more than 8642, so the result always has four digits, e.g. 10500 becomes
            // 9143.
            while (lPin > 9999) {
                lPin = lPin - 1357;
            }
            return lPin.ToString("0000");
        }

    }
}
